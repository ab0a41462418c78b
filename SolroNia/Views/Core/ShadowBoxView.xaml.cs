/*
 * Draws a rounded card as four stacked BoxViews in one Grid: three black layers at 0.02, 0.04 and
 * 0.05 opacity sit behind a white top layer. The constructor pushes the first two layers past the
 * bottom edge and widens the third on all sides, so the faint layers show as a soft shadow. The
 * Radius, Color and ShadowColor setters write into the Grid's children by index, so they depend on
 * the XAML order. Values set through SetValue by bindings or styles skip these setters and leave
 * the children unchanged.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = Xamarin.Forms.Color;

namespace SolroNia.Views.Core
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class ShadowBoxView : ContentView
    {
        /// <summary>
        /// Used by the XAML layers and as the default Radius here and in RoundedBoxView;
        /// CornerRadiusFloat holds the same 5 as a float.
        /// </summary>
        public static readonly double CornerRadius = 5;
        public static readonly float CornerRadiusFloat = 5;

        #region Radius
        public static readonly BindableProperty RadiusProperty = BindableProperty.Create (
            nameof (Radius),
            typeof (double),
            typeof (ShadowBoxView),
            CornerRadius,
            BindingMode.TwoWay);

        public double Radius
        {
            get { return (double)GetValue (RadiusProperty); }
            set
            {
                SetValue (RadiusProperty, value);

                // Layer 2 is widened by Display.OnePx on every side, so its radius gets the same
                // extra amount to keep its curve in line with the other layers.
                for (int _i = 0; _i < GrdMain.Children.Count; _i++)
                {
                    (GrdMain.Children [_i] as BoxView).CornerRadius = value + (_i == 2 ? Models.Core.Display.OnePx : 0);
                }
            }
        }
        #endregion

        #region Color
        public static readonly BindableProperty ColorProperty = BindableProperty.Create (
            nameof (Color),
            typeof (Color),
            typeof (ShadowBoxView),
            Color.White,
            BindingMode.TwoWay);

        public Color Color
        {
            get { return (Color)GetValue (ColorProperty); }
            set
            {
                // Only the last child, the top layer, takes the fill colour.
                SetValue (ColorProperty, value);

                (GrdMain.Children [GrdMain.Children.Count - 1] as BoxView).Color = value;
            }
        }
        #endregion

        #region ShadowColor
        public static readonly BindableProperty ShadowColorProperty = BindableProperty.Create (
            nameof (ShadowColor),
            typeof (Color),
            typeof (ShadowBoxView),
            Color.Black,
            BindingMode.TwoWay);

        public Color ShadowColor
        {
            get { return (Color)GetValue (ShadowColorProperty); }
            set
            {
                SetValue (ShadowColorProperty, value);

                // Stops before the last child, so only the shadow layers are recoloured; their
                // XAML opacities stay, so the shadow remains faint.
                for (int _i = 0; _i < GrdMain.Children.Count - 1; _i++)
                {
                    (GrdMain.Children [_i] as BoxView).Color = value;
                }
            }
        }
        #endregion

        public ShadowBoxView ()
        {
            InitializeComponent ();

            // Layer 0 reaches 5 OnePx below the card and layer 1 reaches 3, so more layers overlap
            // near the lower edge and the shadow is darkest there.
            GrdMain.Children [0].Margin = new Thickness (0,
                                                         0,
                                                         0,
                                                         -(Models.Core.Display.OnePx * 5));
            GrdMain.Children [1].Margin = new Thickness (0,
                                                         0,
                                                         0,
                                                         -(Models.Core.Display.OnePx * 3));
            GrdMain.Children [2].Margin = new Thickness (-Models.Core.Display.OnePx);

            (GrdMain.Children [2] as BoxView).CornerRadius = Radius + Models.Core.Display.OnePx;
        }
    }
}
