/*
 * Maps language display names to relative URIs of their XAML string files, and English is the only
 * entry.
 */
using System;
using System.Collections.Generic;

namespace Spycheck
{
    public static class LangSupport
    {
        public static readonly Dictionary<string, Uri> Languages = new Dictionary<string, Uri>
        {
            { "English", new Uri("lang/en.xaml", UriKind.Relative) }
        };
    }
}
