// Plain WPF stand-in for the ToastNotifications library, which no package registry serves here: a
// notice is shown in a message box.
using System.Windows;

namespace ToastNotifications
{
	public enum NotificationType
	{
		Success,
		Error,
	}

	public class NotificationsSource
	{
		public void Show(string message, NotificationType type)
		{
			MessageBox.Show(message, type.ToString(), MessageBoxButton.OK,
				type == NotificationType.Error ? MessageBoxImage.Error : MessageBoxImage.Information);
		}
	}
}
