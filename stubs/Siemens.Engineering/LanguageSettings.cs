// Stand-in for the engineering host's project language settings: the languages the host offers, the
// project's active ones, and its editing and reference language.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Siemens.Engineering
{
    [Serializable]
    public sealed partial class LanguageSettings : EngineeringObject
    {
        // The user-interface languages this stand-in host is installed with.
        private static readonly string[] Installed = { "de-DE", "en-US", "es-ES", "fr-FR", "it-IT", "zh-CN" };

        internal List<Language> languages = new List<Language>();
        internal List<Language> active = new List<Language>();

        public LanguageComposition Languages => new LanguageComposition(this, languages);

        public LanguageComposition ActiveLanguages => new LanguageComposition(this, active);

        public Language EditingLanguage { get; internal set; }

        public Language ReferenceLanguage { get; internal set; }

        /// <summary>A new project edits in English, which is also its only active and its reference language.</summary>
        internal static LanguageSettings ForNewProject()
        {
            var settings = new LanguageSettings();
            foreach (var culture in Installed)
            {
                settings.languages.Add(new Language { Owner = settings, culture = culture });
            }
            var english = settings.languages.Find(language => language.culture == "en-US");
            settings.active.Add(english);
            settings.EditingLanguage = english;
            settings.ReferenceLanguage = english;
            return settings;
        }
    }

    [Serializable]
    public sealed partial class Language : EngineeringObject
    {
        internal string culture;

        public CultureInfo Culture => CultureInfo.GetCultureInfo(culture);
    }

    public sealed partial class LanguageComposition : Composition<Language>
    {
        internal LanguageComposition(EngineeringObject owner, List<Language> items) : base(owner, items)
        {
        }
    }
}
