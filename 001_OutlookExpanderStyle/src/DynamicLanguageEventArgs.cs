using System;
using System.Globalization;

namespace OutlookExpanderStyle
{
    /// <summary>
    /// Event data whose Language holds the CultureInfo to apply.
    /// </summary>
    public class DynamicLanguageEventArgs : EventArgs
    {
        public CultureInfo Language { get; set; }
    }
}
