/*
 * Builds the logbook summary view in code: one grid of three star columns (2:1:1) with 30 rows,
 * inside a vertical scroll view. Each section is a bold heading over a white panel with a grey
 * edge. Captions sit in column 0, and value labels in columns 1 and 2 are bound by path, such as
 * KmPerL, to the BindingContext. Two horizontally scrolling AbsoluteLayouts are kept in fields for
 * the economy and refill graphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using SolroNia.Views.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views
{
    public partial class LogbookSummary : ContentView
    {
        /// <summary>
        /// Kept as fields so the handlers can reach them: BtnDateEnd_Clicked sets LblDateEnd, and
        /// the legend buttons dim BoxDistance and BoxCost.
        /// </summary>
        Label LblCarName, LblEdit, LblChangeCar, LblDateStart, LblDateEnd;
        ButtonGrid BtnDateStart, BtnDateEnd;
        AbsoluteLayout AbsGraphEcon, AbsGraphDist;
        Xamarin.Forms.ScrollView ScrollGraphEconomy, ScrollGraphDistance;
        BoxView BoxDistance, BoxLitres, BoxCost;

        #region Layout

        /// <summary>
        /// The row numbers used below index rowHeights, so adding a row means shifting every later
        /// number. A panel uses 34 for its first and last rows and 24 between them, which leaves
        /// room for the 10-unit caption margins; Totals covers rows 14 to 17 as 34, 24, 24, 34. The
        /// Economy and Refills panels each span one extra row, the auto-sized graph row 23 or 28,
        /// so the white runs behind the graph. Row 29 holds nothing and leaves 30 units of space at
        /// the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            var grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A negative height stands for an automatically sized row
            double[] rowHeights = { 44, 82, 44, 50, 44, 34, 24, 24, 34, 44, 34, 24, 34, 44, 34, 24, 24, 34, 44, 34, 24, 24, 34, -1, 44, 34, 24, 34, -1, 30 };

            foreach (var height in rowHeights)
                grid.RowDefinitions.Add(new RowDefinition { Height = height < 0 ? GridLength.Auto : new GridLength(height) });

            // Vehicle
            var lblVehicle = CreateHeading("Vehicle", 0, 0, 3, LayoutOptions.Start, new Thickness(15, 0, 0, 10));
            lblVehicle.LineBreakMode = LineBreakMode.TailTruncation;
            grid.Children.Add(lblVehicle);

            LblChangeCar = CreateLinkLabel("Change");
            var btnChangeCar = new ButtonGrid
            {
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 5, 0, 0)
            };
            Grid.SetColumn(btnChangeCar, 2);
            btnChangeCar.Clicked += BtnChangeCar_Clicked;
            btnChangeCar.Children.Add(LblChangeCar);
            grid.Children.Add(btnChangeCar);

            AddPanel(grid, 1, 1);

            var imgCar = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(15, 10, 0, 0),
                Source = "mycar.png",
                WidthRequest = 32,
                HeightRequest = 32
            };
            Grid.SetRow(imgCar, 1);
            Grid.SetColumnSpan(imgCar, 3);
            grid.Children.Add(imgCar);

            LblCarName = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 52,
                Margin = new Thickness(62, 0, 40, 0),
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.Black
            };
            LblCarName.SetBinding(Label.TextProperty, "CarName");
            Grid.SetRow(LblCarName, 1);
            Grid.SetColumnSpan(LblCarName, 3);
            grid.Children.Add(LblCarName);

            LblEdit = CreateLinkLabel("Edit");
            LblEdit.SizeChanged += LblEdit_SizeChanged;
            var btnEdit = new ButtonGrid
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 40,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetColumn(btnEdit, 2);
            Grid.SetRow(btnEdit, 1);
            btnEdit.Clicked += BtnCar_Clicked;
            btnEdit.Children.Add(LblEdit);
            grid.Children.Add(btnEdit);

            var lblExport = CreateLinkLabel("Export Data");
            lblExport.SizeChanged += LblEdit_SizeChanged;
            var btnExport = new ButtonGrid
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 40,
                Margin = new Thickness(0)
            };
            Grid.SetColumn(btnExport, 1);
            Grid.SetColumnSpan(btnExport, 2);
            Grid.SetRow(btnExport, 1);
            btnExport.Clicked += BtnExport_Clicked;
            btnExport.Children.Add(lblExport);
            grid.Children.Add(btnExport);

            // Date range
            grid.Children.Add(CreateHeading("Date Range", 2, 0, 3, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));

            AddPanel(grid, 3, 1);

            var dateGrid = new Grid { ColumnSpacing = 0 };
            dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            Grid.SetColumn(dateGrid, 0);
            Grid.SetColumnSpan(dateGrid, 3);
            Grid.SetRow(dateGrid, 3);

            LblDateStart = CreateDateLabel();
            BtnDateStart = CreateDateButton(0, LblDateStart);
            BtnDateStart.Clicked += BtnDateStart_Clicked;
            dateGrid.Children.Add(BtnDateStart);

            var lblTo = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "to",
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.Black,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetColumn(lblTo, 1);
            dateGrid.Children.Add(lblTo);

            LblDateEnd = CreateDateLabel();
            BtnDateEnd = CreateDateButton(2, LblDateEnd);
            BtnDateEnd.Clicked += BtnDateEnd_Clicked;
            dateGrid.Children.Add(BtnDateEnd);

            grid.Children.Add(dateGrid);

            // Average economy
            grid.Children.Add(CreateHeading("Average Economy", 4, 0, 3, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));
            AddPanel(grid, 5, 4);
            AddCaptions(grid, 5, "km/L", "L/100km", "km/$", "$/100km");
            AddValues(grid, 5, 2, "KmPerL", "LPer100Km", "KmPerDollar", "DollarPer100Km");

            // Averages per fill
            grid.Children.Add(CreateHeading("Averages Per Fill", 9, 0, 3, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));
            AddPanel(grid, 10, 3);
            AddCaptions(grid, 10, "Distance", "Litres", "Cost");
            AddValues(grid, 10, 2, "AverageDistance", "AverageLitres", "AverageCost");

            // Totals
            grid.Children.Add(CreateHeading("Totals", 13, 0, 3, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));
            AddPanel(grid, 14, 4);
            AddCaptions(grid, 14, "Distance", "Refills", "Litres", "Cost");
            AddValues(grid, 14, 2, "TotalDistance", "TotalRefills", "TotalLitres", "TotalCost");

            // Economy range
            grid.Children.Add(CreateHeading("Economy", 18, 0, 1, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));
            grid.Children.Add(CreateHeading("Min", 18, 1, 1, LayoutOptions.Start, new Thickness(0, 0, 0, 10)));
            grid.Children.Add(CreateHeading("Max", 18, 2, 1, LayoutOptions.End, new Thickness(0, 0, 15, 10)));
            AddPanel(grid, 19, 5);
            AddCaptions(grid, 19, "km/L", "L/100km", "km/$", "$/100km");
            AddValues(grid, 19, 1, "KmPerLMin", "LPer100KmMin", "KmPerDollarMin", "DollarPer100KmMin");
            AddValues(grid, 19, 2, "KmPerLMax", "LPer100KmMax", "KmPerDollarMax", "DollarPer100KmMax");

            AbsGraphEcon = new AbsoluteLayout { HorizontalOptions = LayoutOptions.Start };
            ScrollGraphEconomy = CreateGraphScroll(23, AbsGraphEcon);
            grid.Children.Add(ScrollGraphEconomy);

            // Refill range
            grid.Children.Add(CreateHeading("Refills", 24, 0, 1, LayoutOptions.Start, new Thickness(15, 0, 0, 10)));
            grid.Children.Add(CreateHeading("Min", 24, 1, 1, LayoutOptions.Start, new Thickness(0, 0, 0, 10)));
            grid.Children.Add(CreateHeading("Max", 24, 2, 1, LayoutOptions.End, new Thickness(0, 0, 15, 10)));
            AddPanel(grid, 25, 4);
            AddValues(grid, 25, 1, "DistanceMin", "LitresMin", "CostMin");
            AddValues(grid, 25, 2, "DistanceMax", "LitresMax", "CostMax");

            BoxDistance = CreateLegendBox(FuelColor.Green);
            grid.Children.Add(CreateLegendButton(BoxDistance, "Distance", 25, new Thickness(15, 10, 0, 0), BtnDistance_Clicked));

            BoxLitres = CreateLegendBox(FuelColor.Blue);
            grid.Children.Add(CreateLegendButton(BoxLitres, "Litres", 26, new Thickness(15, 0, 0, 0), BtnLitres_Clicked));

            BoxCost = CreateLegendBox(Color.Red);
            grid.Children.Add(CreateLegendButton(BoxCost, "Cost", 27, new Thickness(15, 0, 0, 10), BtnCost_Clicked));

            AbsGraphDist = new AbsoluteLayout { HorizontalOptions = LayoutOptions.Start };
            ScrollGraphDistance = CreateGraphScroll(28, AbsGraphDist);
            grid.Children.Add(ScrollGraphDistance);

            Content = new Xamarin.Forms.ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Content = grid
            };
        }

        /// <summary>
        /// Returns the placed label without adding it. VerticalOptions End keeps it at the bottom
        /// of its 44-unit row, just above the panel.
        /// </summary>
        private static Label CreateHeading(string text, int row, int column, int columnSpan, LayoutOptions horizontalOptions, Thickness margin)
        {
            var label = new Label
            {
                Text = text,
                HorizontalOptions = horizontalOptions,
                VerticalOptions = LayoutOptions.End,
                Margin = margin,
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.DarkGrey,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            Grid.SetColumnSpan(label, columnSpan);
            return label;
        }

        /// <summary>
        /// InputTransparent lets taps on the text reach the ButtonGrid that holds it; the button,
        /// not the label, carries the grid position.
        /// </summary>
        private static Label CreateLinkLabel(string text)
        {
            return new Label
            {
                Text = text,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(15, 0),
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.Blue,
                FontAttributes = FontAttributes.Bold,
                InputTransparent = true
            };
        }

        private static Label CreateDateLabel()
        {
            return new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.Blue,
                FontAttributes = FontAttributes.Bold
            };
        }

        /// <summary>
        /// The column refers to the three-column date grid: 0 for the start and 2 for the end, on
        /// either side of the 30-unit "to" column.
        /// </summary>
        private static ButtonGrid CreateDateButton(int column, Label label)
        {
            var button = new ButtonGrid();
            Grid.SetColumn(button, column);
            button.SetValue(ButtonGrid.ShadowProperty, false);
            button.SetValue(ButtonGrid.ShowFlashAnimationProperty, true);
            button.SetValue(ButtonGrid.FlashColorProperty, FuelColor.Blue);
            button.Children.Add(label);
            return button;
        }

        /// <summary>
        /// The grey box is added first and the white one, inset by OnePxTopBottomMargin, is added
        /// over it. Only a thin grey line then shows at the top and bottom.
        /// </summary>
        private static void AddPanel(Grid grid, int row, int rowSpan)
        {
            var border = new BoxView { Color = FuelColor.Grey };
            var panel = new BoxView
            {
                Margin = Display.OnePxTopBottomMargin,
                Color = Color.White
            };

            foreach (var box in new[] { border, panel })
            {
                Grid.SetRow(box, row);
                Grid.SetRowSpan(box, rowSpan);
                Grid.SetColumnSpan(box, 3);
                grid.Children.Add(box);
            }
        }

        /// <summary>
        /// Puts one caption per row from firstRow in column 0. The first gets 10 above and the last
        /// 10 below, so a single caption gets both.
        /// </summary>
        private static void AddCaptions(Grid grid, int firstRow, params string[] captions)
        {
            for (int i = 0; i < captions.Length; i++)
            {
                var label = new Label
                {
                    Text = captions[i],
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(15, i == 0 ? 10 : 0, 0, i == captions.Length - 1 ? 10 : 0),
                    FontSize = FuelFont.Normal,
                    TextColor = FuelColor.Black,
                    FontAttributes = FontAttributes.Bold
                };
                Grid.SetColumn(label, 0);
                Grid.SetRow(label, firstRow + i);
                grid.Children.Add(label);
            }
        }

        /// <summary>
        /// Column 2 is right-aligned, 15 in from the edge, and other columns are left-aligned. The
        /// margins follow the caption pattern so each value lines up with its caption.
        /// </summary>
        private static void AddValues(Grid grid, int firstRow, int column, params string[] paths)
        {
            bool lastColumn = column == 2;

            for (int i = 0; i < paths.Length; i++)
            {
                var label = new Label
                {
                    HorizontalOptions = lastColumn ? LayoutOptions.End : LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, i == 0 ? 10 : 0, lastColumn ? 15 : 0, i == paths.Length - 1 ? 10 : 0),
                    FontSize = FuelFont.Normal,
                    TextColor = FuelColor.Black
                };
                label.SetBinding(Label.TextProperty, paths[i]);
                Grid.SetColumn(label, column);
                Grid.SetRow(label, firstRow + i);
                grid.Children.Add(label);
            }
        }

        /// <summary>
        /// InputTransparent lets taps reach the legend button. This is the box whose opacity the
        /// click handlers toggle.
        /// </summary>
        private static BoxView CreateLegendBox(Color color)
        {
            return new BoxView
            {
                WidthRequest = 20,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Color = color,
                CornerRadius = new CornerRadius(3),
                InputTransparent = true
            };
        }

        private static ButtonGrid CreateLegendButton(BoxView box, string text, int row, Thickness margin, EventHandler clicked)
        {
            var button = new ButtonGrid { Margin = margin };
            Grid.SetColumn(button, 0);
            Grid.SetRow(button, row);
            button.Clicked += clicked;

            button.Children.Add(box);
            button.Children.Add(new Label
            {
                Margin = new Thickness(35, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Text = text,
                FontSize = FuelFont.Normal,
                TextColor = FuelColor.Black,
                FontAttributes = FontAttributes.Bold,
                InputTransparent = true
            });

            return button;
        }

        /// <summary>
        /// A 100-high horizontal scroll that spans all columns in an auto-sized row; IsTabStop
        /// false keeps it out of the tab order.
        /// </summary>
        private static Xamarin.Forms.ScrollView CreateGraphScroll(int row, AbsoluteLayout graph)
        {
            var scroll = new Xamarin.Forms.ScrollView
            {
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                Orientation = ScrollOrientation.Horizontal,
                IsTabStop = false,
                Content = graph
            };
            Grid.SetColumnSpan(scroll, 3);
            Grid.SetRow(scroll, row);
            return scroll;
        }

        #endregion
    }
}
