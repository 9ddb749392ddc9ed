using System;
using System.Globalization;

namespace OutlookExpanderStyle
{
    /// <summary>
    /// Event data whose Langurage holds the CultureInfo to apply.
    /// </summary>
    public class DynamicLanguageEventArgs : EventArgs
    {
        public CultureInfo Langurage { get; set; }
    }
}
