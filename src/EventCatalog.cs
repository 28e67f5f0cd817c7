/*
 * Holds the fixed table of round events and draws a seeded, progress-scaled set from it for one
 * round. Select filters the catalog by day and availability, then draws harmful events until their
 * count reaches a target. It spends a risk budget that grows with Difficulty, then adds one or two
 * helpful events. Every draw must pass CompatiblePair against everything already chosen, so
 * clashing kinds never share a round. Events whose Id or Family appeared in the previous set are
 * avoided when any alternative exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostEventsChat
{
    public static class EventCatalog
    {
        /// <summary>
        /// Built once when the type is first used, by passing the base definitions through
        /// EventVariants.Build; the resulting array is the pool searched by both Select and the
        /// previous-family lookup.
        /// </summary>
        public static readonly EventDef[] All = EventVariants.Build(new EventDef[]
        {
            new EventDef("rich", "Ценный лом", "Стоимость лома +15–25%.", false, "value", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("abundance", "Больше лома", "Количество лома +15–25%.", false, "amount", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("pockets", "Полные карманы", "Чаще одноручный лом; стоимость +10%.", false, "small", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("freight", "Крупный груз", "Чаще двуручный лом; стоимость +20%.", false, "large", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("calm_inside", "Тихие коридоры", "Бюджет врагов внутри −20% (не ниже 1).", false, "inside_less", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("calm_outside", "Тихий двор", "Бюджет ночных врагов снаружи −20%.", false, "outside_less", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("maintenance", "Техобслуживание", "Ловушки −40%.", false, "traps_less", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("locksmith", "Забытые замки", "Обычные двери отперты.", false, "unlock", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("open_access", "Свободный проход", "Большие двери открыты.", false, "security", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("pressure_inside", "Тесные коридоры", "Бюджет врагов внутри +1–3.", true, "inside_more", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("pressure_outside", "Опасный двор", "Бюджет ночных врагов снаружи +1–3.", true, "outside_more", 2, "", "", 0, 0, -1, "", "", ""),
            new EventDef("busy_vents", "Шум вентиляции", "Кривая спавна внутри +15–35%.", true, "inside_rate", 2, "", "", 0, 0, -1, "", "", ""),
            new EventDef("night_watch", "Ночной дозор", "Кривая ночного спавна +15–35%.", true, "outside_rate", 4, "", "", 0, 0, -1, "", "", ""),
            new EventDef("hazards", "Опасный объект", "Ловушки +20–40%.", true, "traps_more", 4, "", "", 0, 0, -1, "", "", ""),
            new EventDef("dark_start", "Авария питания", "Через 45 с: свет отключён, щиток заблокирован на 60 с.", true, "dark", 1, "", "", 0, 0, -1, "", "", ""),
            new EventDef("outage", "Сбой подстанции", "Через 120 с: свет отключён, щиток заблокирован на 120 с.", true, "outage", 3, "", "", 0, 0, -1, "", "", ""),
            new EventDef("unstable", "Нестабильная сеть", "Четыре отключения раз в 60 с; блокировка щитка на 30 с.", true, "unstable", 10, "", "", 0, 0, -1, "", "", ""),
            new EventDef("bugs", "Сборщики лома", "Выше шанс жуков-накопителей.", true, "enemy", 0, "Hoarding bug", "", 0, 0, -1, "", "", ""),
            new EventDef("fleas", "Смотри наверх", "Выше шанс блох.", true, "enemy", 1, "Centipede", "", 0, 0, -1, "", "", ""),
            new EventDef("spiders", "Паутина", "Выше шанс пауков.", true, "enemy", 2, "Bunker Spider", "", 0, 0, -1, "", "", ""),
            new EventDef("slimes", "Слизистый след", "Выше шанс слизи.", true, "enemy", 0, "Blob", "", 0, 0, -1, "", "", ""),
            new EventDef("thumpers", "Тяжёлые шаги", "Выше шанс тамперов.", true, "enemy", 5, "Crawler", "", 0, 0, -1, "", "", ""),
            new EventDef("bracken", "Чужой взгляд", "Выше шанс бракена.", true, "enemy", 7, "Flowerman", "", 0, 0, -1, "", "", ""),
            new EventDef("coilheads", "Не моргай", "Выше шанс пружин.", true, "enemy", 10, "Spring", "", 0, 0, -1, "", "", ""),
            new EventDef("nutcrackers", "Патруль", "Выше шанс щелкунчиков.", true, "enemy", 12, "Nutcracker", "", 0, 0, -1, "", "", ""),
            new EventDef("masks", "Лишний сотрудник", "Выше шанс масок.", true, "enemy", 8, "Masked", "", 0, 0, -1, "", "", ""),
            new EventDef("scrap_roulette", "Лотерея лома", "Один случайный вид лома на всю высадку; стоимость +25%.", false, "single", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("minefield", "Минное поле", "Мин в 3–5 раз больше.", true, "trap_focus", 7, "Landmine", "", 0, 0, -1, "", "", ""),
            new EventDef("turret_hell", "Ад турелей", "Турелей в 3–5 раз больше.", true, "trap_focus", 10, "Turret", "", 0, 0, -1, "", "", ""),
            new EventDef("hoarder_town", "Город жуков", "Десант: 4–8 жуков.", true, "wave", 3, "Hoarding bug", "", 0, 0, -1, "", "", ""),
            new EventDef("all_fleas", "Десант блох", "Десант: 4–8 блох.", true, "wave", 5, "Centipede", "", 0, 0, -1, "", "", ""),
            new EventDef("slime_party", "Слизневая вечеринка", "Десант: 4–8 слизней.", true, "wave", 3, "Blob", "", 0, 0, -1, "", "", ""),
            new EventDef("spider_nest", "Паучье гнездо", "Десант: 4–8 пауков.", true, "wave", 8, "Bunker Spider", "", 0, 0, -1, "", "", ""),
            new EventDef("zombie_apocalypse", "Зомби-апокалипсис", "Внутри — только мимики. Стадо растёт с накалом.", true, "only", 3, "Masked", "", 0, 0, -1, "", "", ""),
            new EventDef("only_spiders", "Арахнофобия", "Внутри — только пауки.", true, "only", 2, "Bunker Spider", "", 0, 0, -1, "", "", ""),
            new EventDef("only_thumpers", "Мясорубка", "Внутри — только тамперы.", true, "only", 4, "Crawler", "", 0, 0, -1, "", "", ""),
            new EventDef("only_bugs", "Улей", "Внутри — только жуки-накопители.", true, "only", 1, "Hoarding bug", "", 0, 0, -1, "", "", ""),
            new EventDef("only_fleas", "Падающий потолок", "Внутри — только блохи.", true, "only", 2, "Centipede", "", 0, 0, -1, "", "", ""),
            new EventDef("only_slimes", "Кисель", "Внутри — только слизни.", true, "only", 1, "Blob", "", 0, 0, -1, "", "", ""),
            new EventDef("only_brackens", "Лес взглядов", "Внутри — только бракены.", true, "only", 7, "Flowerman", "", 0, 0, -1, "", "", ""),
            new EventDef("only_coilheads", "Не отворачивайся", "Внутри — только коилхеды.", true, "only", 10, "Spring", "", 0, 0, -1, "", "", ""),
            new EventDef("only_nutcrackers", "Расстрельная команда", "Внутри — только щелкунчики.", true, "only", 8, "Nutcracker", "", 0, 0, -1, "", "", ""),
            new EventDef("only_jesters", "Парад шкатулок", "Внутри — только джестеры.", true, "only", 12, "Jester", "", 0, 0, -1, "", "", ""),
            new EventDef("only_butlers", "Ночная прислуга", "Внутри — только дворецкие.", true, "only", 6, "Butler", "", 0, 0, -1, "", "", ""),
            new EventDef("only_maneaters", "Детский сад", "Внутри — только Maneater.", true, "only", 8, "Maneater", "", 0, 0, -1, "", "", ""),
            new EventDef("outside_mines", "Не ходи по траве", "24–48 мин на улице.", true, "outdoor_mines", 4, "", "", 0, 0, -1, "", "", ""),
            new EventDef("outside_turrets", "Осада", "4–8 турелей на улице.", true, "outdoor_turrets", 10, "", "", 0, 0, -1, "", "", ""),
            new EventDef("armed_coilheads", "Вооружённые пружины", "Турели на коилхедах. Эксперимент.", true, "mobile_turrets", 12, "", "", 0, 0, -1, "", "", ""),
            new EventDef("short_day", "Последний рейс", "Время идёт в 1,5 раза быстрее.", true, "short_day", 3, "", "", 0, 0, -1, "", "", ""),
            new EventDef("long_day", "Оплаченные сверхурочные", "На сбор лута на треть больше времени.", false, "long_day", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("meteors", "Камни с неба", "Метеорный дождь через 90 с.", true, "meteors", 6, "", "", 0, 0, -1, "", "", ""),
            new EventDef("lost_course", "Сбой навигации", "Корабль прилетит на другую луну.", true, "route", 3, "", "", 0, 0, -1, "", "", ""),
            new EventDef("tools", "Склад инструментов", "4–8 случайных инструментов внутри.", false, "tools", 0, "", "", 0, 0, -1, "", "", ""),
            new EventDef("escape", "Карантин сорван", "Мобы выходят наружу. Эксперимент.", true, "escape", 6, "", "", 0, 0, -1, "", "", ""),
            new EventDef("security_close", "Изоляция", "Большие двери закрываются каждые 60 с.", true, "security_close", 3, "", "", 0, 0, -1, "", "", ""),
            new EventDef("blood_contract", "Кровавый контракт", "120–240 кредитов за убийство цели.", false, "bounty", 2, "", "", 0, 0, -1, "", "", ""),
            new EventDef("warzone", "Военная зона", "Ловушки ×3–5; мины и турели снаружи.", true, "warzone", 12, "", "", 0, 0, -1, "", "", ""),
            new EventDef("black_friday", "Чёрная пятница", "Возврат 50% покупок инструментов; спавн внутри +50%.", true, "sale", 5, "", "", 0, 0, -1, "", "", "")
        });

        /// <summary>
        /// Maps campaign progress to a 0..1 track: negative days count as 0, rampDays below 1
        /// counts as 1, and the ratio is capped at 1. Example: days 5, rampDays 10 gives 0.5; days
        /// 15 gives 1.
        /// </summary>
        public static double Difficulty(int days, int rampDays)
        {
            return Math.Min(1d, Math.Max(0, days) / (double)Math.Max(1, rampDays));
        }

        /// <summary>
        /// The same seed and inputs always give the same list, because every random choice comes
        /// from the one seeded Random in the order below.
        /// </summary>
        public static List<EventDef> Select(int seed, int days, int rampDays, Func<EventDef, bool> available, ISet<string> previous, EventDef required = null)
        {
            Random rng = new Random(seed);
            // Addon events and events whose MinDay is above the current day are never drawn here,
            // though a required event may still be one of them.
            List<EventDef> valid = All.Where(e => !e.IsAddon && e.MinDay <= days && available(e)).ToList();
            var result = new List<EventDef>();
            // Families are looked up in All, not just in valid, so a previous addon event still
            // marks its family as recently used.
            var previousFamilies = new HashSet<string>(All.Where(e => previous.Contains(e.Id)).Select(e => e.Family));
            // The required event skips the day and addon filters and is kept only if available()
            // accepts it; its risk is charged against the budget below.
            if (required != null && available(required))
                result.Add(required);
            double track = Difficulty(days, rampDays);
            // Risk budget grows from 3 at track 0 to 10 at track 1, minus the risk already spent.
            // Example: track 0.5 gives 3 + 3 = 6.
            int budget = 3 + (int)Math.Floor(track * 7) - result.Sum(e => e.Risk);
            // Target number of harmful events: 2, 3 at track 0.5, and 4 only at track 1.
            int effects = 2 + (int)Math.Floor(track * 2);
            bool Compatible(EventDef e)
            {
                // Rejects an exact Id repeat and any event that clashes with any one already
                // chosen, so order of picking matters: earlier picks narrow later ones.
                return !result.Any(x => x.Id == e.Id || !CompatiblePair(x, e));
            }
            bool Used(EventDef e)
            {
                // Recent means the same Id or any event of the same Family as one in the previous
                // set.
                return previous.Contains(e.Id) || previousFamilies.Contains(e.Family);
            }
            // The budget parameter shadows the outer one; the default of 100 effectively lifts the
            // risk limit for helpful picks.
            void Pick(bool harmful, int budget = 100)
            {
                var candidates = valid.Where(e => e.Harmful == harmful && e.Risk <= budget && Compatible(e) && !Used(e)).ToList();
                // Repetition avoidance is soft: if nothing fresh fits, recently used events are
                // allowed again rather than picking nothing.
                if (candidates.Count == 0)
                    candidates = valid.Where(e => e.Harmful == harmful && e.Risk <= budget && Compatible(e)).ToList();
                // When even the relaxed list is empty, nothing is added and the caller carries on
                // with fewer events.
                if (candidates.Count > 0)
                {
                    // Choosing a family first and then a member makes every family equally likely,
                    // however many variants it has; a family of five has no more weight than a
                    // family of one.
                    var groups = candidates.GroupBy(e => e.Family).ToArray();
                    var group = groups[rng.Next(groups.Length)].ToArray();
                    result.Add(group[rng.Next(group.Length)]);
                }
            }

            // Starts from the harmful events already present (a harmful required event counts),
            // and counts attempts, not successes, so the result may hold fewer harmful events than
            // effects.
            for (int picked = result.Count(e => e.Harmful && !e.IsAddon); picked < effects; picked++)
            {
                // The first harmful pick gets one point less room. Example: budget 6 allows risk
                // up to 5 for it, then the full remainder after that.
                Pick(true, budget - (picked == 0 ? 1 : 0));
                // Recomputed after every pick so later harmful events can only use what the
                // earlier ones left.
                budget = 3 + (int)Math.Floor(track * 7) - result.Sum(e => e.Risk);
            }
            // One helpful event is always attempted, with no risk limit.
            Pick(false);
            // A second helpful event is attempted only when the total risk chosen, the required
            // event's included, reaches 5.
            if (result.Sum(e => e.Risk) >= 5)
                Pick(false);
            return result;
        }

        /// <summary>
        /// Symmetric clash test: every rule checks both orders, so argument order never changes the
        /// answer. Same family always clashes, so only one variant of a family can be in a round.
        /// </summary>
        public static bool CompatiblePair(EventDef a, EventDef b)
        {
            bool Grid(string k) { return k == "dark" || k == "outage" || k == "unstable" || k == "addon_flicker"; }
            bool OutsideWave(string k) { return k == "nesting" || k == "forest" || k == "early_hunt" || k == "old_masters" || k == "last_push"; }
            bool OutdoorHazard(string k) { return k == "crossfire" || k == "cache" || k == "outdoor_mines" || k == "outdoor_turrets" || k == "warzone"; }
            bool Light(string k) { return k == "dark" || k == "outage" || k == "unstable"; }
            if (a.Family == b.Family)
                return false;
            // When either side is a swap, other holds the partner (a swap if both are), and
            // that side must not touch inside or outside enemy spawning in any of the listed ways;
            // the prefix tests cover every inside_ and outside_ kind.
            if (a.Kind == "swap" || b.Kind == "swap")
            {
                EventDef other = a.Kind == "swap" ? b : a;
                if (other.Kind == "swap" || other.Kind == "only" || other.Kind == "enemy" || other.Kind == "wave" || other.Kind == "escape" ||
                    other.Kind == "mobile_turrets" || other.Kind == "infection" || other.Kind.StartsWith("inside_", StringComparison.Ordinal) ||
                    other.Kind.StartsWith("outside_", StringComparison.Ordinal) || new[] { "nesting", "forest", "early_hunt", "old_masters", "last_push" }.Contains(other.Kind))
                    return false;
            }
            if ((a.Kind == "addon_hidden" && b.Kind == "bounty") || (b.Kind == "addon_hidden" && a.Kind == "bounty"))
                return false;
            if ((a.Kind == "addon_hidden" && (b.Kind == "addon_no_warnings" || b.Kind == "addon_forecast")) || (b.Kind == "addon_hidden" && (a.Kind == "addon_no_warnings" || a.Kind == "addon_forecast")))
                return false;
            if (a.Kind == "delivery" && b.Kind == "delivery")
                return false;
            // Grid kinds, addon_flicker included, all drive the lights, so at most one of them may
            // be present.
            if (Grid(a.Kind) && Grid(b.Kind))
                return false;
            if ((a.Kind == "addon_unlock" && b.Kind == "unlock") || (b.Kind == "addon_unlock" && a.Kind == "unlock"))
                return false;
            if ((a.Kind == "addon_cashback" && b.Kind == "sale") || (b.Kind == "addon_cashback" && a.Kind == "sale"))
                return false;
            // Outside-wave kinds exclude each other and also the outside_less kind.
            if (OutsideWave(a.Kind) && OutsideWave(b.Kind))
                return false;
            if ((OutsideWave(a.Kind) && b.Kind == "outside_less") || (OutsideWave(b.Kind) && a.Kind == "outside_less"))
                return false;
            // Outdoor hazards exclude each other; warzone is in this group as well as in its own
            // rule below.
            if (OutdoorHazard(a.Kind) && OutdoorHazard(b.Kind))
                return false;
            if ((a.Kind == "ship_failure" && (b.Kind == "delivery" || b.Kind == "sale")) || (b.Kind == "ship_failure" && (a.Kind == "delivery" || a.Kind == "sale")))
                return false;
            // Warzone already raises traps and places outdoor mines and turrets, so every other
            // trap-changing kind is refused beside it.
            if (a.Kind == "warzone" || b.Kind == "warzone")
            {
                string other = a.Kind == "warzone" ? b.Kind : a.Kind;
                if (other == "warzone" || other == "trap_focus" || other == "traps_more" || other == "traps_less" || other == "outdoor_mines" || other == "outdoor_turrets")
                    return false;
            }
            if ((a.Kind == "sale" && b.Kind == "inside_less") || (b.Kind == "sale" && a.Kind == "inside_less"))
                return false;
            // only is the only side and other the partner. Two only events, an only plus an enemy
            // bias, or an only plus inside_less never mix.
            if (a.Kind == "only" || b.Kind == "only")
            {
                EventDef only = a.Kind == "only" ? a : b;
                EventDef other = a.Kind == "only" ? b : a;
                // Bounty and trophies kinds are refused with an only event for these three
                // targets.
                if ((other.Kind == "bounty" || other.Kind == "trophies") && (only.Target == "Spring" || only.Target == "Jester" || only.Target == "Blob"))
                    return false;
                if (other.Kind == "only" || other.Kind == "enemy" || other.Kind == "inside_less")
                    return false;
                // A wave is allowed with an only event only when both name the same Target.
                // Example: only_bugs with hoarder_town passes, only_bugs with all_fleas fails.
                if (other.Kind == "wave" && other.Target != only.Target)
                    return false;
                // mobile_turrets fits an only event only when its target is Spring, and infection
                // only when it is Masked.
                if (other.Kind == "mobile_turrets" && only.Target != "Spring")
                    return false;
                if (other.Kind == "infection" && only.Target != "Masked")
                    return false;
            }
            if ((a.Kind == "short_day" && b.Kind == "long_day") || (a.Kind == "long_day" && b.Kind == "short_day"))
                return false;
            // These kinds may not appear twice even if their families differ.
            if (a.Kind == b.Kind && (a.Kind == "route" || a.Kind == "tools" || a.Kind == "meteors" || a.Kind == "mobile_turrets"))
                return false;
            // Conflict is directional, so it is asked in both orders.
            if (Conflict(a.Kind, b.Kind) || Conflict(b.Kind, a.Kind))
                return false;
            if ((a.Kind == "security" && b.Kind == "security_close") || (a.Kind == "security_close" && b.Kind == "security"))
                return false;
            if (Light(a.Kind) && Light(b.Kind))
                return false;
            if (a.Kind == "wave" && b.Kind == "wave")
                return false;
            if (a.Kind == "enemy" && b.Kind == "enemy")
                return false;
            // single, small and large each reshape which scrap appears, so any two of them are
            // refused together.
            if ((a.Kind == "single" && (b.Kind == "small" || b.Kind == "large")) ||
                (b.Kind == "single" && (a.Kind == "small" || a.Kind == "large")))
                return false;
            if ((a.Kind == "small" && b.Kind == "large") || (a.Kind == "large" && b.Kind == "small"))
                return false;
            if ((a.Kind == "traps_less" && b.Kind == "trap_focus") || (b.Kind == "traps_less" && a.Kind == "trap_focus"))
                return false;
            return true;
        }

        /// <summary>
        /// True only for a helpful lowering kind paired with a harmful raising kind of the same
        /// area, in that order; CompatiblePair supplies the reverse order itself.
        /// </summary>
        public static bool Conflict(string good, string bad)
        {
            return (good == "inside_less" && (bad == "inside_more" || bad == "inside_rate")) ||
                (good == "outside_less" && (bad == "outside_more" || bad == "outside_rate")) ||
                (good == "traps_less" && bad == "traps_more");
        }
    }
}
