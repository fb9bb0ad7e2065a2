/*
 * Immutable descriptions of a ward rite and of the item offerings it costs, read by the registry
 * and by UnlockRite.
 */
using System;
using System.Collections.Generic;

namespace VikingWards.Conduits
{
    public sealed class OfferingCost
    {
        /// <summary>
        /// Prefab name resolved through ObjectDB.GetItemPrefab; Amount is the count checked and
        /// removed on unlock.
        /// </summary>
        public string ItemPrefab { get; }
        public int Amount { get; }

        public OfferingCost(string itemPrefab, int amount)
        {
            ItemPrefab = itemPrefab;
            Amount = amount;
        }
    }

    public sealed class WardRiteDefinition
    {
        private readonly Func<string> _descriptionFunc;
        private readonly string _staticDescription;

        public string Id { get; }
        public DeityType Deity { get; }
        public int Tier { get; }
        public string Name { get; }
        public string RuneGlyph { get; }
        /// <summary>
        /// A function passed to the second constructor is called on every read, so the text can
        /// change between reads; otherwise the fixed string is returned.
        /// </summary>
        public string Description => _descriptionFunc != null ? _descriptionFunc() : _staticDescription;
        /// <summary>
        /// Stores the params array itself. When no costs are passed it is empty, and UnlockRite
        /// then asks for no offerings.
        /// </summary>
        public IReadOnlyList<OfferingCost> Costs { get; }

        public WardRiteDefinition(string id, DeityType deity, int tier, string name, string runeGlyph, string description, params OfferingCost[] costs)
        {
            Id = id;
            Deity = deity;
            Tier = tier;
            Name = name;
            RuneGlyph = runeGlyph;
            _staticDescription = description;
            _descriptionFunc = null;
            Costs = costs;
        }

        public WardRiteDefinition(string id, DeityType deity, int tier, string name, string runeGlyph, Func<string> descriptionFunc, params OfferingCost[] costs)
        {
            Id = id;
            Deity = deity;
            Tier = tier;
            Name = name;
            RuneGlyph = runeGlyph;
            _staticDescription = string.Empty;
            _descriptionFunc = descriptionFunc;
            Costs = costs;
        }
    }
}
