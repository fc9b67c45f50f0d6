// Stands in for Telerik UI for WPF: routed event arguments shared by the controls.
using System.Windows;

namespace Telerik.Windows
{
	public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

	public class RadRoutedEventArgs : RoutedEventArgs
	{
		public RadRoutedEventArgs() { }
		public RadRoutedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
		public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
	}
}
