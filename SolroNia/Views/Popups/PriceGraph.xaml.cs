using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using Plugin.MtAdmob;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Popups
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PriceGraph : ContentView
    {
        public static PriceGraph Current;

        private int area = 0, fuel;
        private List<string> areas;
        private List<Data> prices;

        private float barWidth = 35f, barSpace = 1f;
        private float barWidthPixel, barSpacePixel, barWidthSpacePixel;
        private double pieceWidth;
        private float leftMargin = 60;
        private float bottomMargin = 90f;

        public PriceGraph()
        {
            InitializeComponent();
            Current = this;

            pieceWidth = 15 * (barWidth + barSpace);
            barWidthPixel = barWidth * (float)DeviceDisplay.MainDisplayInfo.Density;
            barSpacePixel = barSpace * (float)DeviceDisplay.MainDisplayInfo.Density;
            barWidthSpacePixel = barWidthPixel + barSpacePixel;

            MainPage.Current.SizeChanged += Current_SizeChanged;
            Current_SizeChanged(MainPage.Current, null);

            LblFuel.Text = FuelType.Get(FuelType.selected).name;
            fuel = FuelType.selected;
            if (Device.RuntimePlatform == Device.UWP)
            {
                ActLoading.WidthRequest = -1;
                ActLoading.HorizontalOptions = LayoutOptions.Fill;
            }

            GrdPrices.WidthRequest = leftMargin;
            ScrGraph.Margin = new Thickness(leftMargin, 0, 0, 0);
            DownloadCitiesAsync();
        }

        private void Current_SizeChanged(object sender, EventArgs e)
        {
            GrdMain.HeightRequest = (sender as MainPage).Height - 30;
        }

        private void BtnFuel_Clicked(object sender, EventArgs e)
        {
            MainPage.Current.AddPopup(new ListPopup("Fuel Type", "", FuelType.GetOrderedListAsStrings(), FuelType.GetPositionInOrderedList(fuel), (i, o) =>
            {
                if (i >= 0 && fuel != FuelType.GetTypeFromName((o as ListPopup.ListItem).Name).id)
                {
                    fuel = FuelType.GetTypeFromName((o as ListPopup.ListItem).Name).id;
                    LblFuel.Text = (o as ListPopup.ListItem).Name;
                    DownloadGraphAsync();
                }
            }));
        }

        private void BtnCity_Clicked(object sender, EventArgs e)
        {
            MainPage.Current.AddPopup(new ListPopup("Select City", "", areas, area, (i, o) =>
            {
                if (i >= 0)
                {
                    area = i;
                    LblCity.Text = areas[area].ToTitleCase();
                    DownloadGraphAsync();
                }
            }));
        }

        private async Task DownloadCitiesAsync()
        {
            ResetDownloadFailed();
            var s = await Downloader.Get(Kore.url + "getaverages.php?ver=" + Kore.Ver + "&fuel=0" + "&area=0" + "&lat=" + Map.MyMap.Current.GetVisibleRegion().Center.Latitude + "&lng=" + Map.MyMap.Current.GetVisibleRegion().Center.Longitude);
            if (s == null || s == "" || !s.Contains("<areas>"))
            {
                DownloadFailed("Sorry! Something went wrong.");
                return;
            }
            try
            {
                if (!s.EndsWith("</document>"))
                {
                    s = "<document>\n" + s + "\n</document>";
                }
                var document = XDocument.Parse(s);
                var rootElement = document.Root;
                var areasAsString = rootElement.Element("areas").Value;
                if (areasAsString.EndsWith(","))
                {
                    areasAsString = areasAsString.Substring(0, areasAsString.Length - 1);
                }

                var areasSplit = areasAsString.Split(',');
                areas = new List<string>();
                foreach (var itr in areasSplit)
                {
                    areas.Add("");
                }
                foreach (var itr in areasSplit)
                {
                    areas.RemoveAt(int.Parse(itr.Substring(0, 1)) - 1);
                    areas.Insert(int.Parse(itr.Substring(0, 1)) - 1, itr.Substring(2, itr.Length - 2));
                }

                if (s.Contains("<header>"))
                {
                    var header = rootElement.Element("header").Value;
                    area = int.Parse(header.Substring(0, 1)) - 1;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LblCity.Text = areas[area].ToTitleCase();
                    });
                }
                else
                {
                    area = 0;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LblCity.Text = areas[area].ToTitleCase();
                    });
                }
            }
            catch (Exception)
            {
                DownloadFailed("Sorry! Something went wrong.");
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                BtnCity.IsEnabled = true;
                BtnFuel.IsEnabled = true;
            });
            DownloadGraphAsync();
        }

        private async Task DownloadGraphAsync()
        {
            ResetDownloadFailed();

            var s = await Downloader.Get(Kore.url + "getaverages.php?ver=" + Kore.Ver + "&fuel=" + fuel + "&area=" + (area + 1) + "&lat=" + Map.MyMap.Current.GetVisibleRegion().Center.Latitude + "&lng=" + Map.MyMap.Current.GetVisibleRegion().Center.Longitude);
            if (s == null || s == "" || !s.Contains("<header>") || !s.Contains("<data>"))
            {
                DownloadFailed("Unable to connect to server.");
                return;
            }
            if (s.Length < 100)
            {
                DownloadFailed("Not enough data to show graph.");
                return;
            }
            try
            {
                if (!s.EndsWith("</document>"))
                {
                    s = "<document>\n" + s + "\n</document>";
                }
                var document = XDocument.Parse(s);
                var rootElement = document.Root;
                var dataAsString = rootElement.Element("data").Value;
                if (dataAsString.EndsWith(","))
                {
                    dataAsString = dataAsString.Substring(0, dataAsString.Length - 1);
                }
                var dataSplit = dataAsString.Split(',');

                prices = new List<Data>();
                foreach (var itr in dataSplit)
                {
                    prices.Add(new Data(itr));
                }

                if (prices.Count == 0)
                {
                    DownloadFailed("Sorry! Something went wrong.");
                    return;
                }
            }
            catch (Exception)
            {
                DownloadFailed("Sorry! Something went wrong.");
                return;
            }
            if (prices.Count > 0)
            {
                ShowData();
            }
        }

        // One canvas per 15 bars; Canvas_PaintSurface finds its page by index in AbsGraph.
        private void ShowData()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                AbsGraph.AddCanvasPages((prices.Count + 14) / 15, pieceWidth, Canvas_PaintSurface);
                AbsGraph.WidthRequest = prices.Count * (barWidth + barSpace);
                ScrGraph.IsVisible = true;
            });
        }

        private void ResetDownloadFailed()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                AbsGraph.WidthRequest = -1;
                GrdDownloadFailed.IsVisible = false;
                ActLoading.IsRunning = ActLoading.IsVisible = true;
                GrdPrices.Children.Clear();
                ScrGraph.IsVisible = false;
                ScrGraph.ScrollToAsync(0, 0, false);
            });
        }

        private void DownloadFailed(string v = "Sorry! Something went wrong.")
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                LblFailed.Text = v;
                GrdDownloadFailed.IsVisible = true;
                ActLoading.IsRunning = ActLoading.IsVisible = false;
                GrdPrices.Children.Clear();
                ScrGraph.IsVisible = false;
            });
        }

        private void BtnClose_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        public void Close()
        {
            Current = null;
            this.GetParentView<PopupView>()?.Close();

        }

        private void BtnDownload_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LblCity.Text))
            {
                DownloadCitiesAsync();
            }
            else
            {
                DownloadGraphAsync();
            }
        }

        private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var info = e.Info;
            var canvas = e.Surface.Canvas;
            canvas.Clear();

            var minimum = Double.MaxValue;
            var maximum = 0.0;
            for (int itr = 0; itr < prices.Count; itr++)
            {
                minimum = Math.Min(minimum, prices[itr].price);
                maximum = Math.Max(maximum, prices[itr].price);
            }

            minimum -= 50;
            maximum += 50;

            var heightRatio = (info.Height - bottomMargin) / (maximum - minimum);

            var pageNo = AbsGraph.Children.IndexOf(sender as SKCanvasView);

            for (int itr = 0; itr < 15; itr++)
            {
                var h = pageNo * 15 + itr;
                if (h == prices.Count)
                {
                    break;
                }
                var priceY = info.Height - (prices[h].price - minimum) * heightRatio;

                canvas.DrawRoundRect(new SKRect(itr * barWidthSpacePixel, (float)priceY - bottomMargin, itr * barWidthSpacePixel + barWidthPixel, info.Height - bottomMargin + 10), 3 * (float)DeviceDisplay.MainDisplayInfo.Density, 3 * (float)DeviceDisplay.MainDisplayInfo.Density, new SKPaint()
                {
                    Style = SKPaintStyle.Fill,
                    Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, info.Height * 0.75f), new SKColor[] { SKColors.Red, FuelColor.Blue.ToSKColor() }, new float[] { 0, 1 }, SKShaderTileMode.Clamp),
                    IsAntialias = true,
                });
            }

            var dvr = (maximum - minimum) / 50;
            if (dvr > 30)
            {
                DownloadFailed("Sorry! Something went wrong.");
                return;
            }

            var h2 = (info.Height - bottomMargin) / dvr;
            for (double i = info.Height - bottomMargin; i > 0; i -= h2)
            {
                canvas.DrawLine(new SKPoint(0, (float)i), new SKPoint(info.Width, (float)i), new SKPaint()
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1,
                    Color = Color.FromRgba(0, 0, 0, 25).ToSKColor()
                });
            }

            canvas.DrawRect(new SKRect(0, info.Height - bottomMargin + 1, info.Width, info.Height), new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = SKColors.White,
            });

            var p = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = SKColors.Black,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                TextSize = 11 * (float)DeviceDisplay.MainDisplayInfo.Density,
            };

            for (int itr = 0; itr < 15; itr++)
            {
                var h = pageNo * 15 + itr;

                if (h == prices.Count)
                {
                    break;
                }

                canvas.DrawText(prices[h].dayOfWeek, itr * barWidthSpacePixel + barWidthPixel / 2, info.Height - bottomMargin + 35, p);
                canvas.DrawText(prices[h].date, itr * barWidthSpacePixel + barWidthPixel / 2, info.Height - bottomMargin + 70, p);
            }
            p.Dispose();

            if (pageNo == 0)
            {
                GrdPrices.Children.Clear();
                var heightRatio2 = AbsGraph.Height / info.Height;
                dvr = (AbsGraph.Height - bottomMargin * heightRatio2) / dvr;
                for (double i = AbsGraph.Height - bottomMargin * heightRatio2, j = minimum; i > 0; i -= dvr)
                {
                    var l = new Label()
                    {
                        TextColor = FuelColor.Black,
                        FontSize = FuelFont.Small,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Start,
                        Text = (j / 10).ToString("N1"),
                        Margin = new Thickness(15, i - 10, 0, 0),
                        HeightRequest = 20,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = leftMargin
                    };
                    j += 50;
                    GrdPrices.Children.Add(l);
                }
                if (ScrGraph.ScrollX < 100)
                {
                    ScrGraph.IsEnabled = false;
                    TaskEx.DelayRun(250, () => { ScrGraph.ScrollToAsync(AbsGraph.WidthRequest - ScrGraph.Width, 0, true); });
                    TaskEx.DelayRun(250, () => { ScrGraph.IsEnabled = true; });
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    ActLoading.IsRunning = ActLoading.IsVisible = false;

                });
            }
        }
    }
}
