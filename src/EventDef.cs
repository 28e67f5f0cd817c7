/*
 * One entry of the event catalogue: its texts in both languages, kind, unlock day, target, family,
 * tier, risk, colour level and the loadout it needs. An empty family makes the event its own
 * family, and an event without a colour level takes it from Harmful. Add-ons are the entries whose
 * family starts with "addon_".
 */
namespace HostEventsChat
{
    public sealed class EventDef
    {
        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public bool Harmful { get; }
        public string Kind { get; }
        public int MinDay { get; }
        public string Target { get; }
        /// <summary>
        /// Events of one family clash in CompatiblePair; "" stands for the event's own Id.
        /// </summary>
        public string Family { get; }
        public int Tier { get; }
        public int Risk { get; }
        /// <summary>
        /// Colour level read by CompactSummary; -1 gives 2 (red) for harmful and 0 (green) for
        /// harmless events.
        /// </summary>
        public int Danger { get; }
        public string Need { get; }
        public string EnglishName { get; }
        public string EnglishDescription { get; }
        public bool IsAddon => Family.StartsWith("addon_", System.StringComparison.Ordinal);

        public EventDef(string id, string name, string description, bool harmful, string kind, int minDay, string target, string family,
            int tier, int risk, int danger, string need, string englishName, string englishDescription)
        {
            Id = id; Name = name; Description = description; Harmful = harmful; Kind = kind; MinDay = minDay; Target = target;
            Family = string.IsNullOrEmpty(family) ? id : family;
            Tier = tier; Risk = risk; Danger = danger >= 0 ? danger : harmful ? 2 : 0;
            Need = need; EnglishName = englishName; EnglishDescription = englishDescription;
        }
    }
}
