/*
 * Restricts a MAUI Entry to hexadecimal digits: attaching subscribes to text changes, detaching
 * unsubscribes, and any change containing another character replaces the text with only its valid
 * characters.
 */
using Microsoft.Maui.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

namespace G70xToolMP.AppCore
{
    public class SpecialCharactersValidationBehavior : Behavior<Entry>
    {
        const string validCharacters = "0123456789ABCDEFabcdef";

        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        private static void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            // Null, empty or whitespace-only text is skipped, so a lone space stays; otherwise
            // "1G2f" is filtered to "12f" and written back to the Entry.
            if (sender is Entry entry && !string.IsNullOrWhiteSpace(args.NewTextValue))
            {
                bool isValid = args.NewTextValue.ToCharArray().All(x => validCharacters.Contains(x));
                entry.Text = isValid ? args.NewTextValue : string.Concat(args.NewTextValue.Where(x => validCharacters.Contains(x)));
            }
        }
    }
}
