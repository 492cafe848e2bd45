using System;
using System.Drawing;
using WelviTix.Controls;
using WelviTix.Extensions;
using WelviTix.Models;
using WelviTix.Resources;
using WelviTix.Services;
using WelviTix.ViewModels;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using IServiceProvider = System.IServiceProvider;

namespace WelviTix.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TargetCellConfirmationView_t : ContentView
	{
		private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

		private DataTemplate CreateCheckBoxDataTemplate()
		{
			// The factory runs once per realized grid cell, so each row gets its own check box
			// bound to its own item's IsConfirmed.
			return new DataTemplate(() =>
			{
				var layout = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.FillAndExpand
				};

				var checkBox = new CheckBox();
				checkBox.SetBinding(CheckBox.IsCheckedProperty, "IsConfirmed");
				// The cast throws if the resource under this key is missing or is not a
				// Xamarin.Forms Color.
				checkBox.Color = (Xamarin.Forms.Color)FindStaticResource("GreenAccentColor");
				checkBox.Margin = new Thickness(ELLIPSE_SIZE, 0d);
				checkBox.HorizontalOptions = LayoutOptions.Center;

				layout.Children.Add(checkBox);
				return layout;
			});
		}

		private object FindStaticResource(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var value))
			{
				return value;
			}
			// Falls back to application-wide resources when this view has none or lacks the key;
			// the indexer throws if the key is absent there too.
			return Application.Current.Resources[key];
		}
	}
}
