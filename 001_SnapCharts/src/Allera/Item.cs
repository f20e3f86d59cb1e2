using System;
using LitJson;

namespace Allera {
    /// <summary>
    /// An item on the account (unlocks, extra slots, permissions...): its id, the tags that say
    /// what it grants, and its free-form data.
    /// </summary>
    public class Item {
        public string ItemId;
        /// <summary>
        /// Null when the item has no tags.
        /// </summary>
        public string[] Tags;
        public JsonData Data;

        public bool HasTag(string tag) {
            return Tags != null && Array.IndexOf(Tags, tag) >= 0;
        }
    }
}
