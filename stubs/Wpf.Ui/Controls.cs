// Stand-in for the WPF-UI control library (XAML namespace http://schemas.lepo.co/wpfui/2022/xaml),
// which no registry here serves. It holds only what the Updater's XAML and code use, written from
// those callers: a window base class, a button with an appearance, and the two resource dictionaries.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum ApplicationTheme
{
	Light,
	Dark
}

public enum ControlAppearance
{
	Secondary,
	Primary
}

/// <summary>The window that the Updater's MainWindow derives from.</summary>
public class FluentWindow : Window
{
	public FluentWindow()
	{
		SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
		SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
	}
}

/// <summary>A button whose Primary appearance is filled with the accent colour.</summary>
public class Button : System.Windows.Controls.Button
{
	private ControlAppearance _appearance;

	public ControlAppearance Appearance
	{
		get => _appearance;
		set
		{
			_appearance = value;
			if (value == ControlAppearance.Primary)
				SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
			else
				ClearValue(BackgroundProperty);
		}
	}
}

/// <summary>Brushes for the light or dark theme, merged into the application's resources.</summary>
public class ThemesDictionary : ResourceDictionary
{
	private ApplicationTheme _theme;

	public ThemesDictionary()
	{
		Theme = ApplicationTheme.Light;
	}

	public ApplicationTheme Theme
	{
		get => _theme;
		set
		{
			_theme = value;
			bool dark = value == ApplicationTheme.Dark;
			this["ApplicationBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
			this["TextFillColorPrimaryBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
			this["AccentFillColorDefaultBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x60, 0xCD, 0xFF) : Color.FromRgb(0x00, 0x5F, 0xB8));
		}
	}
}

/// <summary>The control styles' dictionary; the stand-in's controls keep WPF's own styles.</summary>
public class ControlsDictionary : ResourceDictionary
{
}
