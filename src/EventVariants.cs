/*
 * Expands the base event list into the full catalogue the rest of the plugin draws from. The four
 * threat kinds in the input are each split into three tiers, and the three power kinds are
 * regrouped into one family with a level per kind. Every other input passes through as one entry.
 * Fixed tiered events, two single events and tierless add-ons are then appended in a fixed order.
 * Both local helpers append to the same list, so the array holds the input-derived entries first
 * and the appended ones after.
 */
namespace HostEventsChat;
internal static class EventVariants
{
    /// <summary>
    /// Returns a new array and only reads originals. Each input yields at least one entry, so the
    /// result is never shorter than the input.
    /// </summary>
    public static EventDef[] Build(EventDef[] originals)
    {
        var result = new System.Collections.Generic.List<EventDef>();
        foreach (var d in originals)
        {
            // Only these four kinds are tiered. Any other kind, including an unrecognised one,
            // takes the single-entry branch below.
            if (d.Kind == "only" || d.Kind == "wave" || d.Kind == "outdoor_turrets" || d.Kind == "outdoor_mines")
                for (var tier = 1; tier <= 3; tier++)
                {
                    // The numeral is appended to both the Russian and the English name, so "X"
                    // becomes "X I", "X II" and "X III".
                    var roman = tier == 2 ? "II" : tier == 3 ? "III" : "I";
                    string ru;
                    string en;
                    // The text chain has no branch for anything outside the four tiered kinds, so
                    // the final else only ever handles outdoor_mines.
                    if (d.Kind == "only")
                    {
                        ru = tier == 2 ? "Внутри один вид: частое пополнение, лимит 6–8." : tier == 3 ? "Внутри один вид: натиск через 90 с, лимит 10–12." : "Внутри один вид: редкие патрули, лимит 3–5.";
                        en = tier == 2 ? "One indoor species: frequent reinforcements, cap 6–8." : tier == 3 ? "One indoor species: assault after 90s, cap 10–12." : "One indoor species: sparse patrols, cap 3–5.";
                    }
                    else if (d.Kind == "wave")
                    {
                        ru = tier == 2 ? "Ранний рой: 4–6 мобов с 45-й секунды, интервал 18 с." : tier == 3 ? "Поздний натиск: 6–8 мобов со 150-й секунды, интервал 12 с." : "Разведка: 2–3 дополнительных моба с 60-й секунды.";
                        en = tier == 2 ? "Early swarm: 4–6 from 45s, 18s apart." : tier == 3 ? "Late assault: 6–8 from 150s, 12s apart." : "Scout wave: 2–3 extra enemies from 60s.";
                    }
                    else if (d.Kind == "outdoor_turrets")
                    {
                        ru = tier == 2 ? "4 турели; ещё 2 через 180 с." : tier == 3 ? "4 турели; ещё по 3 через 150 и 270 с." : "2–3 турели на улице после посадки.";
                        en = tier == 2 ? "4 turrets; 2 reinforcements at 180s." : tier == 3 ? "4 turrets; 3 more at 150s and 270s." : "2–3 outdoor turrets after landing.";
                    }
                    else
                    {
                        ru = tier == 2 ? "16 мин; ещё 10 через 180 с." : tier == 3 ? "16 мин; ещё по 12 через 150 и 270 с." : "10–14 уличных мин после посадки.";
                        en = tier == 2 ? "16 mines; 10 more at 180s." : tier == 3 ? "16 mines; 12 more at 150s and 270s." : "10–14 outdoor mines after landing.";
                    }
                    // Risk rises faster than the tier: 2, 3, then 5. A Spring or Jester target
                    // adds one, so a Jester tier III gets 6.
                    var baseRisk = tier == 2 ? 3 : tier == 3 ? 5 : 2;
                    if (d.Target == "Spring" || d.Target == "Jester") baseRisk++;
                    // Tier 1 keeps the original id and start day, while higher tiers get a "_2" or
                    // "_3" suffix. Their start day is both offset and floored: tier 2 starts at
                    // max(MinDay + 4, 7) and tier 3 at max(MinDay + 10, 16). For MinDay 2 that
                    // gives days 2, 7 and 16, and for MinDay 8 it gives 8, 12 and 18. The original
                    // id is passed as the family so all three tiers group together, and the tier
                    // is passed twice.
                    result.Add(new(tier == 1 ? d.Id : d.Id + "_" + tier, d.Name + " " + roman, ru, true, d.Kind, tier == 1 ? d.MinDay : System.Math.Max(d.MinDay + (tier == 2 ? 4 : 10), tier == 2 ? 7 : 16), d.Target, d.Id, tier, baseRisk, tier, "", Localization.Name(d, ModLanguage.English) + " " + roman, en));
                }
            else
            {
                // The three power kinds are merged into one shared family so they group as levels
                // of one event. Every other kind keeps its own family.
                var family = d.Kind == "dark" || d.Kind == "outage" || d.Kind == "unstable" ? "power_grid" : d.Family;
                // dark, outage and unstable map to levels 1, 2 and 3. Every other kind gets 0,
                // which suppresses both the numeric name suffix and the English overrides below.
                var tier = d.Kind == "dark" ? 1 : d.Kind == "outage" ? 2 : d.Kind == "unstable" ? 3 : 0;
                // Entries that are not power-grid levels pass -1 in the later tier slot, while
                // power-grid entries pass their level there; all pass 0 as risk. bounty is the
                // only passthrough kind given the "combat" requirement. English name and
                // description are filled only for power-grid levels and are left empty otherwise.
                result.Add(new(d.Id, d.Name + (tier > 0 ? " " + tier : ""), d.Description, d.Harmful, d.Kind, d.MinDay, d.Target, family, tier, 0,
                    tier > 0 ? tier : -1, d.Kind == "bounty" ? "combat" : "", tier > 0 ? Localization.Name(d, ModLanguage.English) + " " + tier : "", tier > 0 ? Localization.Description(d, ModLanguage.English) : ""));
            }
        }
        // Appends three tiers of one event, reading ru and en at tier - 1, so each array needs at
        // least three lines or the call throws. Each tier starts 7 days after the previous one.
        // Harmful events gain one risk point per tier, while harmless ones get zero risk and zero
        // in the later tier slot. need is copied to every tier unchanged.
        void AddTiers(string id, string name, string english, string kind, string target, bool harmful, string[] ru, string[] en, int startDay, int baseRisk, string need = "")
        {
            for (var tier = 1; tier <= 3; tier++)
            {
                var roman = tier == 2 ? "II" : tier == 3 ? "III" : "I";
                // Example: nesting_season with start day 3 and base risk 2 yields nesting_season
                // on day 3 with risk 2, nesting_season_2 on day 10 with risk 3, and
                // nesting_season_3 on day 17 with risk 4.
                result.Add(new(tier == 1 ? id : id + "_" + tier, name + " " + roman, ru[tier - 1], harmful, kind, startDay + (tier - 1) * 7, target,
                    id, tier, harmful ? baseRisk + (tier - 1) : 0, harmful ? tier : 0, need, english + " " + roman, en[tier - 1]));
            }
        }
        // Because this event is harmless, all three tiers carry risk 0. With start day 0 they open
        // on days 0, 7 and 14, and every tier carries the "terminal" requirement.
        AddTiers("free_order", "Заказ за счёт Компании", "Company delivery", "delivery", "", false,
            new[] { "Бесплатный случайный заказ: 2–3 инструмента.", "Бесплатный набор из 4–6 инструментов разных видов.", "Бесплатная крупная поставка: 7–9 предметов, с дорогим инструментом." },
            new[] { "Free random order: 2–3 tools.", "Free mixed order: 4–6 tools.", "Free bulk order: 7–9 items, including an advanced tool." }, 0, 0, "terminal");
        AddTiers("nesting_season", "Сезон гнездования", "Nesting season", "nesting", "Baboon hawk", true,
            new[] { "Пара бабуинов через 90 с; лома +10%.", "Две стаи по 2–3 бабуина: 90 и 210 с; лома +15%.", "Три стаи по 3 бабуина: 90, 180 и 270 с; лома +20%." },
            new[] { "2 baboon hawks at 90s; scrap amount +10%.", "Two packs of 2–3 hawks at 90/210s; scrap +15%.", "Three packs of 3 hawks at 90/180/270s; scrap +20%." }, 3, 2);
        AddTiers("hungry_forest", "Голодный лес", "Hungry forest", "forest", "ForestGiant", true,
            new[] { "Один дополнительный гигант в середине дня.", "Один гигант раньше; второй — после середины дня.", "Три гиганта по очереди: ранний, дневной и вечерний." },
            new[] { "One extra giant at mid-day.", "One early giant and one after mid-day.", "Three spaced giants: early, mid-day and evening." }, 5, 3);
        AddTiers("early_hunt", "Ранняя охота", "Early hunt", "early_hunt", "MouthDog", true,
            new[] { "Одна собака через 75 с.", "Две собаки через 75 с; ещё одна днём.", "По две собаки через 60 и 180 с; третья волна вечером." },
            new[] { "One dog after 75s.", "Two dogs after 75s, one more at mid-day.", "Two dogs at 60/180s, and an evening wave." }, 3, 2);
        AddTiers("danger_cache", "Опасный клад", "Dangerous cache", "cache", "", true,
            new[] { "Один уличный клад среди 4 мин.", "Два клада: мины и турель охраняют каждый.", "Три клада: плотное минное кольцо и турели." },
            new[] { "One outdoor cache guarded by 4 mines.", "Two caches, each guarded by mines and a turret.", "Three caches with mine rings and turrets." }, 3, 2);
        AddTiers("old_masters", "Старые хозяева", "Old masters", "old_masters", "RadMech", true,
            new[] { "Пробуждает одного спящего Old Bird через 120 с.", "Пробуждает по одному Old Bird через 75 и 180 с.", "Пробуждает до трёх Old Birds по очереди с 60-й секунды." },
            new[] { "Wakes one dormant Old Bird after 120s.", "Wakes one Old Bird at 75s and another at 180s.", "Wakes up to 3 Old Birds, starting at 60s." }, 8, 3);
        AddTiers("crossfire", "Перекрёстный огонь", "Crossfire", "crossfire", "", true,
            new[] { "Две уличные огневые точки: турель и 2 мины.", "Три огневые точки; дополнительные мины через 180 с.", "Две точки вначале; ещё две появляются через 150 с." },
            new[] { "Two outdoor strongpoints: a turret and 2 mines each.", "Three strongpoints; extra mines at 180s.", "Two initial strongpoints; two more at 150s." }, 6, 3);
        AddTiers("last_push", "Последний рывок", "Last push", "last_push", "MouthDog", true,
            new[] { "Вечером появляется пара собак; выжившим премия 100.", "Две вечерние волны собак; выжившим премия 180.", "Две волны собак и гигант; выжившим премия 260." },
            new[] { "An evening dog pack; survivors earn 100 credits.", "Two evening dog waves; survivors earn 180.", "Two dog waves and a giant; survivors earn 260." }, 5, 2);
        AddTiers("ship_blackout", "Авария корабля", "Ship blackout", "ship_failure", "", true,
            new[] { "Свет корабля и терминал отключены на 60 с после первой минуты.", "Свет, терминал и телепорты отключены на 90 с в середине дня.", "Две аварии по 90 с: свет, терминал и телепорты." },
            new[] { "Ship lights and terminal disabled for 60s after the first minute.", "Ship lights, terminal and teleporters disabled for 90s at mid-day.", "Two 90s ship blackouts: lights, terminal and teleporters." }, 2, 2, "terminal");
        // Added as one entry rather than through AddTiers, so it has no lower tiers. It sits at
        // tier 3 with risk 5 from day 12, in its own family.
        result.Add(new("infection", "Тихое заражение", "Эксперимент: от 3 живых игроков; одинокий сотрудник становится ИИ-мимиком с 8 HP. Маска остаётся.", true, "infection", 12, "Masked", "infection", 3, 5, 3, "", "Silent infection", "Experimental: 3+ survivors; an isolated player becomes an AI mimic with 8 HP. Native mask remains."));
        AddTiers("scattered_cargo", "Рассыпавшийся груз", "Scattered cargo", "outdoor_loot", "", false,
            new[] { "6–8 предметов лома разбросаны на улице.", "Три небольшие группы уличного лута: до 9 предметов.", "Две партии по 6 предметов: после посадки и через 150 с, дальше от корабля." },
            new[] { "6–8 scrap items scattered outside.", "Three outdoor scrap clusters: up to 9 items.", "Two batches of 6 items: after landing and at 150s, farther from the ship." }, 0, 0);
        AddTiers("hunting_trophies", "Охотничьи трофеи", "Hunting trophies", "trophies", "", false,
            new[] { "Боевые монстры роняют лом; до 6 предметов и 180 стоимости за высадку.", "Сильные монстры роняют по 2 предмета; общий предел 8 предметов и 320 стоимости.", "Редкие дорогие трофеи с сильных монстров; общий предел 8 предметов и 500 стоимости." },
            new[] { "Combat enemies drop scrap; cap 6 items and 180 total value.", "Strong enemies drop 2 items; cap 8 items and 320 total value.", "Strong enemies drop valuable trophies; cap 8 items and 500 total value." }, 1, 0, "combat");
        AddTiers("inside_out", "Чужая территория", "Inside out", "swap", "", true,
            new[] { "Эксперимент: поддерживаемые внутренние и уличные угрозы меняются зонами, редкие патрули.", "Эксперимент: обмен зонами с более частым пополнением обеих сторон.", "Эксперимент: плотные встречные волны в обеих зонах, с отдельными лимитами." },
            new[] { "Experimental: supported indoor/outdoor threats swap zones; sparse patrols.", "Experimental: swapped zones with frequent reinforcements on both sides.", "Experimental: dense waves in both swapped zones, with separate caps." }, 8, 3);
        // A single entry of kind "fragile", which is the kind FragileCargo looks for before
        // applying drop damage. It has tier 1 and risk 1 and is available from day 2.
        result.Add(new("fragile_cargo", "Хрупкий груз", "Лом этой высадки теряет 15% исходной цены за падение выше 3 м, вплоть до нуля.", true, "fragile", 2, "", "fragile_cargo", 1, 1, 1, "", "Fragile cargo", "This landing's scrap loses 15% of its initial price per fall over 3m, down to zero."));

        // Appends one untiered, harmless add-on available from day 0, with no target, risk or
        // tier. An empty family falls back to "addon_" plus the id, so purchase_coupon, which
        // passes "" explicitly, lands in family "addon_purchase_coupon".
        void AddAddon(string id, string name, string enName, string description, string enDescription, string kind, string family = "", string need = "")
        {
            result.Add(new(id, name, description, false, kind, 0, "", family.Length > 0 ? family : "addon_" + id, 0, 0, 0, need, enName, enDescription));
        }
        // The three briefing add-ons share the "addon_briefing" family, while the others each get
        // a family of their own.
        AddAddon("hidden_briefing", "Засекреченная сводка", "Classified briefing", "Названия событий скрыты в чате и окне паузы.", "Event names are hidden in chat and the pause panel.", "addon_hidden", "addon_briefing");
        AddAddon("late_briefing", "Задержка связи", "Delayed briefing", "Список событий появится только через 90 с.", "The event list arrives after 90s.", "addon_late", "addon_briefing");
        AddAddon("broken_briefing", "Оборванная сводка", "Broken briefing", "Из основных событий известно только одно.", "Only one main event is disclosed.", "addon_partial", "addon_briefing");
        AddAddon("no_warnings", "Без предупреждений", "No warnings", "Нет предварительных предупреждений о волнах и отключениях.", "No advance swarm or blackout warnings.", "addon_no_warnings");
        AddAddon("forewarning", "Прогноз диспетчера", "Dispatcher forecast", "Диспетчер кратко сообщает общий уровень риска.", "Dispatch reports the overall risk level.", "addon_forecast");
        AddAddon("voltage_dip", "Просадка напряжения", "Voltage dip", "Через 90 с свет объекта погаснет на 8 с.", "Facility lights go out for 8s after 90s.", "addon_flicker");
        AddAddon("small_bonus", "Мелкая премия", "Small bonus", "Компания добавляет 30 общих кредитов.", "The Company grants 30 shared credits.", "addon_bonus");
        // Shares kind "delivery" with free_order but sits in its own family, "addon_parcel".
        AddAddon("small_parcel", "Посылка диспетчера", "Dispatcher parcel", "Бесплатная доставка одного недорогого инструмента.", "Free delivery of one inexpensive tool.", "delivery", "addon_parcel", "terminal");
        AddAddon("loose_lock", "Разболтанный замок", "Loose lock", "Одна обычная запертая дверь будет отперта.", "One locked ordinary door is unlocked.", "addon_unlock");
        AddAddon("minor_insurance", "Малая страховка", "Minor insurance", "Если кто-то погибнет, а другой вернётся, выплата 40.", "40 credits if someone dies and another survivor returns.", "addon_insurance");
        AddAddon("purchase_coupon", "Купон Компании", "Company coupon", "Первая покупка инструментов вернёт до 30 кредитов.", "The first tool purchase refunds up to 30 credits.", "addon_cashback", "", "terminal");
        return result.ToArray();
    }
}
