/*
 * Turns a printer's duplexing capabilities into the list of CookState modes offered for printing,
 * and maps a chosen CookState to the WebView2 duplex setting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using Microsoft.Web.WebView2.Core;

namespace Recipes
{
    internal static class DuplexMapper
    {
        public static List<CookState> BuildPrintModes(IEnumerable<Duplexing>? modes)
        {
            var result = new List<CookState>();

            // Null input skips both checks and yields only Prepped.
            if (modes != null && modes.Contains(Duplexing.TwoSidedLongEdge))
                result.Add(CookState.Cooking);

            if (modes != null && modes.Contains(Duplexing.TwoSidedShortEdge))
                result.Add(CookState.Cooked);

            // Raw and Prepped are inserted at the front in reverse order, so the input
            // {TwoSidedShortEdge} yields Raw, Prepped, Cooked.
            if (result.Count > 0)
            {
                result.Insert(0, CookState.Prepped);
                result.Insert(0, CookState.Raw);
                return result;
            }

            return new List<CookState> { CookState.Prepped };
        }

        public static CoreWebView2PrintDuplex ToWebView2Duplex(CookState mode)
        {
            switch (mode)
            {
                case CookState.Prepped:
                    return CoreWebView2PrintDuplex.OneSided;
                case CookState.Cooking:
                    return CoreWebView2PrintDuplex.TwoSidedLongEdge;
                case CookState.Cooked:
                    return CoreWebView2PrintDuplex.TwoSidedShortEdge;
                // Raw and any other value fall back to Default.
                default:
                    return CoreWebView2PrintDuplex.Default;
            }
        }
    }
}
