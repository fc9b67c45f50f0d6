/*
 * Extension methods that set the UI Automation id and name on any dependency object, so elements
 * can be tagged fluently through AutomationProperties.
 */
using System.Windows;
using System.Windows.Automation;

namespace Recipes
{
    public static class AutomationExtensions
    {
        public static void SetAutomationId(this DependencyObject item, string value)
        {
            AutomationProperties.SetAutomationId(item, value);
        }

        public static void SetAutomationName(this DependencyObject item, string value)
        {
            AutomationProperties.SetName(item, value);
        }
    }
}
