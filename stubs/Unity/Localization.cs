// Plain stand-in for Unity's Localization package (UnityEngine.Localization), written from the plug-in's calls;
// not the package's code. A table holds its own entries; a string returns its own held text, else its key.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public class LocalizedStringTable
    {
        public LocalizedStringTable()
        {
        }

        public LocalizedStringTable(string tableReference) => TableReference = tableReference;

        public string TableReference { get; set; }
        public Dictionary<string, string> Entries { get; } = new Dictionary<string, string>();

        public string GetLocalizedString(string key) => key != null && Entries.TryGetValue(key, out var text) ? text : key;
    }

    public class LocalizedString
    {
        public LocalizedString()
        {
        }

        public LocalizedString(string tableReference, string entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public string TableReference { get; set; }
        public string TableEntryReference { get; set; }
        public string Text { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableEntryReference) && Text == null;
        public string GetLocalizedString() => Text ?? TableEntryReference ?? "";
        public string GetLocalizedString(params object[] arguments) =>
            arguments == null || arguments.Length == 0 ? GetLocalizedString() : string.Format(GetLocalizedString(), arguments);
        public override string ToString() => GetLocalizedString();
    }
}
