// Stand-in for the engineering host's multilingual texts (comments, titles): one item per active project
// language, each holding that language's text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering
{
    [Serializable]
    public sealed partial class MultilingualText : EngineeringObject
    {
        internal List<MultilingualTextItem> items = new List<MultilingualTextItem>();

        /// <summary>A text of an object already in a project: an empty item for each active language of that project.</summary>
        internal MultilingualText(EngineeringObject owner)
        {
            Owner = owner;
            foreach (var language in owner.OwningProject?.LanguageSettings.active ?? new List<Language>())
            {
                items.Add(new MultilingualTextItem { Owner = this, Language = language });
            }
        }

        public MultilingualTextItemComposition Items => new MultilingualTextItemComposition(this, items);

        /// <summary>The first non-empty text, whatever its language.</summary>
        internal string Plain => items.Select(item => item.Text).FirstOrDefault(text => text.Length > 0) ?? string.Empty;
    }

    [Serializable]
    public sealed partial class MultilingualTextItem : EngineeringObject
    {
        private string text = string.Empty;

        public Language Language { get; internal set; }

        public string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                Changed();
            }
        }
    }

    public sealed partial class MultilingualTextItemComposition : Composition<MultilingualTextItem>
    {
        internal MultilingualTextItemComposition(EngineeringObject owner, List<MultilingualTextItem> items) : base(owner, items)
        {
        }
    }
}
