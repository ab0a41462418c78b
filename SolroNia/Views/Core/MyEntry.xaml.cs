/*
 * A text field with a header label on its left, a grey stroke around it and an error note on
 * its right. The bindable properties are passed on to the inner Entry; TextChanged and
 * Unfocused come from the inner Entry, so handlers get that Entry as sender.
 */
using System;
using SolroNia.Models.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Core
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MyEntry : ContentView
	{
		/// <summary>
		/// Keyboard tracking for iOS, where the keyboard covers the field; the other platforms pan
		/// the window themselves, so there is nothing to listen for.
		/// </summary>
		public static class iKeyboard
		{
			public static void StartListening()
			{
			}
		}

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public new event EventHandler<FocusEventArgs> Unfocused
		{
			add { EntText.Unfocused += value; }
			remove { EntText.Unfocused -= value; }
		}

		public MyEntry()
		{
			InitializeComponent();
		}

		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MyEntry), "", BindingMode.TwoWay,
			propertyChanged: (b, o, n) => (b as MyEntry).EntText.Text = (string)n);

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(MyEntry), null,
			propertyChanged: (b, o, n) => (b as MyEntry).EntText.Placeholder = (string)n);

		public string Placeholder
		{
			get { return (string)GetValue(PlaceholderProperty); }
			set { SetValue(PlaceholderProperty, value); }
		}

		public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(MyEntry), null,
			propertyChanged: (b, o, n) => (b as MyEntry).LblHeader.Text = (string)n);

		public string HeaderText
		{
			get { return (string)GetValue(HeaderTextProperty); }
			set { SetValue(HeaderTextProperty, value); }
		}

		/// <summary>
		/// Where the field starts, leaving room for the header on its left.
		/// </summary>
		public static readonly BindableProperty HeaderMarginProperty = BindableProperty.Create(nameof(HeaderMargin), typeof(double), typeof(MyEntry), 0.0,
			propertyChanged: (b, o, n) => (b as MyEntry).EntText.Margin = new Thickness((double)n, 0, 15, 0));

		public double HeaderMargin
		{
			get { return (double)GetValue(HeaderMarginProperty); }
			set { SetValue(HeaderMarginProperty, value); }
		}

		public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(MyEntry), int.MaxValue,
			propertyChanged: (b, o, n) => (b as MyEntry).EntText.MaxLength = (int)n);

		public int MaxLength
		{
			get { return (int)GetValue(MaxLengthProperty); }
			set { SetValue(MaxLengthProperty, value); }
		}

		public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(MyEntry), Keyboard.Default,
			propertyChanged: (b, o, n) => (b as MyEntry).EntText.Keyboard = (Keyboard)n);

		public Keyboard Keyboard
		{
			get { return (Keyboard)GetValue(KeyboardProperty); }
			set { SetValue(KeyboardProperty, value); }
		}

		public static readonly BindableProperty HasStrokeProperty = BindableProperty.Create(nameof(HasStroke), typeof(bool), typeof(MyEntry), true,
			propertyChanged: (b, o, n) => (b as MyEntry).UpdateStroke());

		public bool HasStroke
		{
			get { return (bool)GetValue(HasStrokeProperty); }
			set { SetValue(HasStrokeProperty, value); }
		}

		/// <summary>
		/// How far the field sits inside the stroke: one pixel above and below unless set.
		/// </summary>
		public static readonly BindableProperty StrokeMarginProperty = BindableProperty.Create(nameof(StrokeMargin), typeof(Thickness), typeof(MyEntry), Display.OnePxTopBottomMargin,
			propertyChanged: (b, o, n) => (b as MyEntry).UpdateStroke());

		public Thickness StrokeMargin
		{
			get { return (Thickness)GetValue(StrokeMarginProperty); }
			set { SetValue(StrokeMarginProperty, value); }
		}

		void UpdateStroke()
		{
			BoxStroke.IsVisible = HasStroke;
			GrdField.Margin = HasStroke ? StrokeMargin : new Thickness(0);
		}

		public Entry GetEntry() => EntText;

		public new bool Focus() => EntText.Focus();

		public new void Unfocus() => EntText.Unfocus();

		/// <summary>
		/// Shows the note on the right of the field until its text next changes.
		/// </summary>
		public void ShowError(string error)
		{
			LblError.Text = error;
			LblError.IsVisible = true;
		}

		void EntText_TextChanged(object sender, TextChangedEventArgs e)
		{
			LblError.IsVisible = false;
			Text = e.NewTextValue;
			TextChanged?.Invoke(sender, e);
		}
	}
}
