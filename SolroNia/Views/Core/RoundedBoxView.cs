/*
 * Defines a BoxView whose corner radius, outline thickness, outline colour and fill colour are
 * bindable properties. Each change is passed to an IRoundedBoxView object once one is attached
 * through SetRenderer. Every property reaches that object by two paths: its propertyChanged
 * callback, which covers bindings, styles and XAML that call SetValue directly, and its CLR
 * setter, which calls the same method again. Until SetRenderer runs, the null-conditional calls
 * drop every change.
 */
using System;
using SolroNia.Models.Core;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace SolroNia.Views.Core
{
    public class RoundedBoxView : BoxView
    {
        /// <summary>
        /// Contract for the object that receives property changes; each method gets only the new
        /// value of its matching property, never the old one.
        /// </summary>
        public interface IRoundedBoxView
        {
            void SetRadius (double _radius);

            void SetStrokeThickness (double _strokeThickness);

            void SetStrokeColor (Color _strokeColor);

            void SetColor (Color _color);
        }

        /// <summary>
        /// Stays null until SetRenderer is called; a later call replaces it, and passing null stops
        /// forwarding.
        /// </summary>
        private IRoundedBoxView renderer;

        public void SetRenderer (IRoundedBoxView _renderer)
        {
            renderer = _renderer;
        }

        #region Properties

        /// <summary>
        /// Defaults to ShadowBoxView.CornerRadius, so this view and the shadow card start with the
        /// same corner radius of 5.
        /// </summary>
        public static readonly BindableProperty RadiusProperty = BindableProperty.Create (
            "Radius",
            typeof (double),
            typeof (RoundedBoxView),
            ShadowBoxView.CornerRadius,
            BindingMode.TwoWay,
            propertyChanged: OnRadiusChanged);

        public double Radius
        {
            get { return (double)GetValue (RadiusProperty); }
            set
            {
                // SetValue raises OnRadiusChanged only when the value differs, so the direct call
                // below still reaches the renderer when the same radius is set again; on a real
                // change the renderer gets SetRadius twice.
                SetValue (RadiusProperty, value);

                renderer?.SetRadius (value);
            }
        }

        static void OnRadiusChanged (BindableObject bindable, object oldValue, object newValue)
        {
            // The cast yields null for any other bindable type, and the null-conditional chain
            // then does nothing.
            var _element = bindable as RoundedBoxView;

            _element?.renderer?.SetRadius ((double)newValue);
        }

        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create (
            "StrokeThickness",
            typeof (double),
            typeof (RoundedBoxView),
            0.0,
            BindingMode.TwoWay,
            propertyChanged: OnStrokeThicknessChanged);

        public double StrokeThickness
        {
            get { return (double)GetValue (StrokeThicknessProperty); }
            set
            {
                SetValue (StrokeThicknessProperty, value);

                renderer?.SetStrokeThickness (value);
            }
        }

        static void OnStrokeThicknessChanged (BindableObject bindable, object oldValue, object newValue)
        {
            var _element = bindable as RoundedBoxView;

            _element?.renderer?.SetStrokeThickness ((double)newValue);
        }

        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create (
            "StrokeColor",
            typeof (Color),
            typeof (RoundedBoxView),
            Color.Default,
            BindingMode.TwoWay,
            propertyChanged: OnStrokeColorChanged);

        public Color StrokeColor
        {
            get { return (Color)GetValue (StrokeColorProperty); }
            set
            {
                SetValue (StrokeColorProperty, value);

                renderer?.SetStrokeColor (value);
            }
        }

        static void OnStrokeColorChanged (BindableObject bindable, object oldValue, object newValue)
        {
            var _element = bindable as RoundedBoxView;

            _element?.renderer?.SetStrokeColor ((Color)newValue);
        }

        public static readonly BindableProperty ColorProperty = BindableProperty.Create (
            "Color",
            typeof (Color),
            typeof (RoundedBoxView),
            Color.Default,
            BindingMode.TwoWay,
            propertyChanged: OnColorChanged);

        public Color Color
        {
            get { return (Color)GetValue (ColorProperty); }
            set
            {
                SetValue (ColorProperty, value);

                renderer?.SetColor (value);
            }
        }

        static void OnColorChanged (BindableObject bindable, object oldValue, object newValue)
        {
            var _element = bindable as RoundedBoxView;

            _element?.renderer?.SetColor ((Color)newValue);
        }

        /// <summary>
        /// Registered as a separate property named BackgroundColor with no change callback, so its
        /// value never reaches the renderer and leaves BoxView's own BackgroundColorProperty
        /// untouched.
        /// </summary>
        [Obsolete ("BackgroundColorProperty is incorrect for RoundedBoxView. Please use Color instead.")]
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create (
            "BackgroundColor",
            typeof (Color),
            typeof (RoundedBoxView),
            Color.Default,
            BindingMode.TwoWay);

        /// <summary>
        /// The new modifier hides the inherited member only when the object is typed as
        /// RoundedBoxView; through a VisualElement reference the base property is still read and
        /// written.
        /// </summary>
        [Obsolete ("BackgroundColor is incorrect for RoundedBoxView. Please use Color instead.")]
        public new Color BackgroundColor
        {
            get { return (Color)GetValue (BackgroundColorProperty); }
            set { SetValue (BackgroundColorProperty, value); }
        }

        #endregion
    }
}
