/*
 * Implements the logbook header view: car selection, creation, renaming, deletion, import and
 * export, the date-range labels, and the SkiaSharp graphs. Every action opens popups through
 * MainPage.Current.AddPopup and acts on Logbook.Current.CurrentCar and CurrentCarVM from the popup
 * callbacks. The date range lives in Preferences under logbookDateStart and logbookDateEnd, where
 * int.MinValue and int.MaxValue mean "not set". Export writes the history as CSV text, and import
 * reads that same layout back into a new car. RefreshGraphs builds a row of canvas pages for each
 * graph, and each page's paint handler draws the whole series shifted left by that page's offset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolroNia.Models;
using SolroNia.Models.Core;
using SolroNia.ViewModels;
using SolroNia.Views;
using SolroNia.Views.Core;
using SolroNia.Views.Popups;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogbookSummary : ContentView {

        /// <summary>
        /// Width of one canvas page in device-independent units. The paint handlers multiply it by
        /// the display density to get the pixel offset of each page.
        /// </summary>
        int graphPieceWidth;
        /// <summary>
        /// Light grey 1-pixel stroke used for the border and grid lines. The colour's 0–1 channel
        /// values are scaled to bytes.
        /// </summary>
        SKPaint graphLine;
        /// <summary>
        /// Economy fill paint. Its shader is replaced on every paint because the gradient depends
        /// on the canvas height.
        /// </summary>
        SKPaint gradient;
        SKPaint stroke;
        /// <summary>
        /// These three flags choose which series the distance graph draws, and they also set the
        /// fill transparency. BtnLitres_Clicked flips showLitres.
        /// </summary>
        bool showDistance;
        bool showCost;
        bool showLitres;

		public LogbookSummary(){
            // Graph paint
            graphPieceWidth = 480;
            graphLine = new SKPaint {Color = new SKColor((byte) (FuelColor.LightGrey.R * 255d), (byte)(FuelColor.LightGrey.G * 255d), (byte)(FuelColor.LightGrey.B * 255d)), IsStroke = true, StrokeWidth = 1f };
            gradient = new SKPaint { };
            stroke = new SKPaint {IsStroke = true, StrokeCap = SKStrokeCap.Round, StrokeWidth = 5, IsAntialias = true, Color = new SKColor(75, 165, 63)};
            showDistance = true;
            showCost = true;
            showLitres = true;

            InitializeComponent();

			// A missing start date reads back as the int.MinValue sentinel, which is shown as "Not
			// set".
			var dates = Preferences.Get("logbookDateStart", int.MinValue);
            LblDateStart.Text = dates == int.MinValue ? "Not set" : Time.DayToString(dates);
            // The end date uses the opposite sentinel, int.MaxValue, so an unset range covers
            // every day.
            dates = Preferences.Get("logbookDateEnd", int.MaxValue);
            LblDateEnd.Text = dates == int.MaxValue ? "Not set" : Time.DayToString(dates);
		}

        void BtnCar_Clicked(object sender, EventArgs e)
        {
            var options = new List<string>();
            options.Add("Rename");
            options.Add("Delete");

            // Option index i follows the list order: 0 is Rename and 1 is Delete.
            MainPage.Current.AddPopup(new ListPopup("Edit Car", "", options, -1, (i, o) =>
            {
                if (i == 0) RenameCar(); // rename
                else if (i == 1) // delete
                {
                    // The confirmation's second button ("Yes") reports 1. Any other result leaves
                    // the car untouched.
                    MainPage.Current.AddPopup(new QuestionPopup("Delete Car", "Are you sure you want to delete this car?\nThis operation cannot be reversed.", "No", "Yes", null, (r) =>
                    {
                        if (r != 1) return;
                        // The car is deleted first, and then both current references are cleared
                        // so nothing keeps pointing at the removed car.
                        Database.DeleteCar(Logbook.Current.CurrentCar);
                        Logbook.Current.CurrentCar = null;
                        Logbook.Current.CurrentCarVM = null;
                        Toast.Show(MainPage.Current, "Car deleted!", Toast.SHORT);

                        // With no cars left, the user is sent straight to creating one. Otherwise
                        // the selection list reopens, because CurrentCar was just set to null.
                        var cars = Database.GetCars();
                        if (cars == null || (cars != null && cars.Count == 0)) NewCar();
                        else if (Logbook.Current.CurrentCar == null) BtnChangeCar_Clicked(null, null);
                    }), -1);
                }
            }), -1);
        }

        /// <summary>
        /// Only the labels are reset here. The stored Preferences values are left as they are.
        /// </summary>
        public void ResetDateLabels() {
			LblDateStart.Text = "Not set";
            LblDateEnd.Text = "Not set";
        }

        void LblEdit_SizeChanged(object sender, EventArgs e) {
            // The right margin equals the edit label's width plus its horizontal margins, so a
            // long car name stops before the edit label instead of running under it.
            LblCarName.Margin = new Thickness(62, 0, LblEdit.Width + LblEdit.Margin.HorizontalThickness, 0);
        }

        void BtnChangeCar_Clicked(object sender, EventArgs e)
        {
            var cars = Database.GetCarsAsStrings();
            int selectedIndex = -1;
            // The current car is preselected by name. IndexOf gives -1 when the name is not in the
            // list, which leaves nothing selected.
            if (Logbook.Current.CurrentCar != null) selectedIndex = cars.IndexOf(Logbook.Current.CurrentCar.name);

            var popup = new ListPopup("Select Car", "", cars, selectedIndex, "Import", "New Car", (i, o) =>
            {
                // Negative indices come from the popup's extra buttons: -3 leads to a new car and
                // -2 to import. Indices 0 and above are list rows.
                if (i == -3) NewCar();
                else if (i == -2) ImportLogbook();
                else if (i >= 0) {
                    // Choosing the car that is already loaded does nothing, which avoids a reload.
                    if (Logbook.Current.CurrentCar != null && ((o as ListPopup.ListItem).Name == Logbook.Current.CurrentCar.name)) {
                        return;
                    }
                    // The car is looked up again by its display name, so car names act as unique
                    // keys.
                    Logbook.Current?.LoadCar(Database.GetCarFromName((o as ListPopup.ListItem).Name), true);
                }
            }); if (Logbook.Current.CurrentCar == null) popup.DisableSecond();
            // When no car is loaded, the popup's Close was disabled just above, so the user must
            // pick, import or create a car.
            MainPage.Current.AddPopup(popup, -1);
        }

        /// <summary>
        /// name refills the entry when the prompt reopens after a duplicate name was rejected.
        /// </summary>
        void NewCar(string name = null)
        {
            var popup = new InputPopup("New Car", "Enter name for new car.", name ?? "", "eg. My Car", false, 30, null, (b, s) =>
            {
                if (b == 1)
                {
                    // Names are trimmed before the existence check and before saving. After a
                    // duplicate, the prompt reopens with the trimmed text.
                    if (Database.DoesCarExist(s.Trim()))
                    {
                        MainPage.Current.AddPopup(new QuestionPopup("Duplicate", "A car already exists with this name. Please choose a different name.", "OK", null, null, (r) => { NewCar(s.Trim()); }), -1);
                        return;
                    }
                    // The new car is saved first and then loaded as the current car.
                    var newCar = new MyCar(s.Trim());
                    Database.SaveNewCar(newCar);
                    Logbook.Current?.LoadCar(newCar, true);
                }
            }); if (Logbook.Current.CurrentCar == null) popup.DisableSecond();
			// With no current car, Cancel was greyed out above, so this prompt can only end by
			// creating a car.
			MainPage.Current.AddPopup(popup, -1);
        }

        void RenameCar()
        {
            MainPage.Current.AddPopup(new InputPopup("Rename Car", "Enter new name", Logbook.Current.CurrentCar.name, "eg. My Car", false, 30, null, (b, s) =>
            {
                if (b == 1)
                {
                    if (Database.DoesCarExist(s.Trim()))
                    {
                        // After a duplicate the prompt reopens with the car's existing name, not
                        // the rejected text.
                        MainPage.Current.AddPopup(new QuestionPopup("Duplicate", "A car already exists with this name. Please choose a different name.", "OK", null, null, (r) => { RenameCar(); }), -1);
                        return;
                    }
                    // The model is changed, then CarName is raised so bound labels refresh, and
                    // only then is the change written to the database.
                    Logbook.Current.CurrentCar.name = s.Trim();
                    Logbook.Current.CurrentCarVM.NotifyPropertyChanged("CarName");
                    Database.UpdateCar(Logbook.Current.CurrentCar);
                }
            }), -1);
        }

        void BtnExport_Clicked(object sender, EventArgs e) {
            var str = Logbook.Current.CurrentCar.name + "\n";
            str += "Date,Odometer,Brand,Store Location,Fuel Type,Litres,Is Full Tank,Cents Per Litre,Discount (c/l),Total Cost,Economy\n";
            foreach (var h in Logbook.Current.CurrentCarVM.history) {
                // h.time is an eight-digit number in year, month, day order. Slicing its digits
                // rebuilds it as day/month/year text, which the import turns back into a number.
                string d = h.time.ToString().Substring(6, 2) + "/" + h.time.ToString().Substring(4, 2) + "/" + h.time.ToString().Substring(0,4);
                // Commas are removed from the location and decimal separators are forced to ".",
                // so commas stay field separators under any culture. The "$" put before cost is
                // stripped again on import.
                str += d + "," + h.odometer + "," + h.getBrand + "," + (h.location == null ? "" : h.location.Replace(",", "")) + "," + h.getFuelType + "," + h.litres.ToString("F1").Replace(",",".") + "," + (h.full ? "Yes" : "No") + "," + h.cpl.ToString("F1").Replace(",",".") + "," + h.discount + ",$" + h.cost.ToString("F2").Replace(",",".") + "," + (String.IsNullOrWhiteSpace(h.getKML) ? "" : h.getKML) + "\n";
            }

            if (string.IsNullOrWhiteSpace(str)) {
				MainPage.Current.AddPopup(new QuestionPopup("Unable to Export", "An error occured. Please try again.", "Close", "", null, null), -1);
                return;
			}

			var options = new List<string>();
			options.Add("Copy to clipboard (CSV)");
			options.Add("Transfer to another device");

            // A description is shown only when at least one end of the range is set. An open start
            // reads "All time", and an open end shows today's date.
            var d1 = Preferences.Get("logbookDateStart", int.MinValue);
            var d2 = Preferences.Get("logbookDateEnd", int.MaxValue);
            var desc = d1 > int.MinValue || d2 < int.MaxValue ? "Exporting date range:\n" + (d1 > int.MinValue ? Time.DayToString(d1) : "All time") + " to " + (d2 < int.MaxValue ? Time.DayToString(d2) : Time.DayToString(Time.NowDay)) : null;

            MainPage.Current.AddPopup(new ListPopup("Export Logbook", desc, options, -1, (i, o) => {
				if (i == 0) {
					// The clipboard write is not awaited, so the toast appears without waiting for
					// it to finish.
					Clipboard.SetTextAsync(str);
					Toast.Show(MainPage.Current, "Copied to clipboard", Toast.SHORT);
				} else if (i == 1) ExportLogbook(str);
			}), -1);
        }

		/// <summary>
		/// startingValue puts the rejected code back into the entry when the prompt reopens after
		/// an error.
		/// </summary>
		void ImportLogbook(string startingValue = "") {
            MainPage.Current.AddPopup(new InputPopup("Import Car", "Please enter code below to import your car.\nCodes can be obtained by using the Export button on the fuel logbook history tab.", startingValue, "eg. 1149097893", true, 10, null, async (b1, t) => {
                // Button 0 is Cancel, so nothing is imported.
                if (b1 == 0) return;
                // Codes shorter than 10 characters are rejected here. Codes that fail to parse as
                // an int are rejected by the final else with the same message.
                if (t.Length < 10) MainPage.Current.AddPopup(new QuestionPopup("Incorrect Code", "Please enter a valid 10 digit code containing only numbers.", "Close", null, null, (i) => { ImportLogbook(t); }), -1);
                else if (int.TryParse(t, out int b)) {
                    // The loader's cancel only sets this flag. The download still runs, and its
                    // result is thrown away afterwards.
                    var cancelImport = false;
                    var loader = new LoadingPopup("Importing", "Please wait...", (cancel) => { cancelImport = cancel; });
					MainPage.Current.AddPopup(loader, -1);

					var text = await Downloader.Get(Kore.url + "getlogfile.php?id=" + t);
					loader.Close();
					if (cancelImport) return;

                    // A null or empty reply is treated as an unknown code.
                    if (text != null && text.Length > 0) {
                        string[] data = text.Split('\n');
                        var car = new MyCar();
                        // Commas are stripped from the name, matching the export. If the name is
                        // taken, " (2)", " (3)" and so on are appended until a free name is found.
                        car.name = data[0].Trim().Replace(",", "");
                        int a = 2;
                        while (Database.DoesCarExist(car.name)) {
                            car.name = data[0].Trim().Replace(",", "") + $" ({a})";
                            a++;
                        }
                        // The car is saved before its rows, which use car.id. All row saves share
                        // one transaction that is committed after the loop.
                        Database.SaveNewCar(car);
                        Database.carDB.BeginTransaction();
                        // Numbers are parsed with en-US rules because the export always writes "."
                        // as the decimal separator.
                        var enUSCulture = new System.Globalization.CultureInfo("en-US");
                        for (a = 2; a < data.Length; a++) {
                            var his = data[a].Split(',');
                            // Lines with fewer than three fields, such as a trailing empty line,
                            // are skipped.
                            if (his.Length > 2) {
                                // A row that throws while being parsed is dropped on its own, and
                                // the rows around it are still saved.
                                try {
                                    var h = new ViewModels.History();
                                    h.car_id = car.id;
                                    // Day/month/year text is turned back into the eight-digit
                                    // year-month-day number. For example, "05/11/2020" becomes
                                    // 20201105.
                                    h.time = int.Parse(his[0].Substring(6) + his[0].Substring(3, 2) + his[0].Substring(0, 2));
                                    // An unreadable odometer becomes 0, and an unreadable discount
                                    // also falls back to 0. Litres, price and cost instead retry
                                    // with double.Parse, which throws and drops the row.
                                    if (double.TryParse(his[1], System.Globalization.NumberStyles.Float, enUSCulture, out double _odo)) h.odometer = _odo; else h.odometer = 0;
                                    h.brand = FuelBrand.GetBrandFromName(his[2]).id;
                                    h.location = his[3];
                                    h.fuel = FuelType.GetTypeFromName(his[4]).id;
                                    if (double.TryParse(his[5], System.Globalization.NumberStyles.Float, enUSCulture, out double _lt)) h.litres = _lt; else h.litres = double.Parse(his[5], enUSCulture);
                                    h.full = his[6] == "Yes";
                                    if (double.TryParse(his[7], System.Globalization.NumberStyles.Float, enUSCulture, out double _cpl)) h.cpl = _cpl; else h.cpl = double.Parse(his[7], enUSCulture);
                                    if (int.TryParse(his[8], out int _dis)) h.discount = _dis; else h.discount = 0;
                                    // Substring(1) skips the "$" that the export puts before the
                                    // cost.
                                    if (double.TryParse(his[9].Substring(1), System.Globalization.NumberStyles.Float, enUSCulture, out double _cost)) h.cost = _cost; else h.cost = double.Parse(his[9].Substring(1), enUSCulture);
                                    Database.SaveHistory(h);
                                } catch (Exception) { }
                            }
                        }
                        Database.carDB.Commit();
                        Toast.Show(MainPage.Current, "Logbook imported successfully!", Toast.LONG);
                        Logbook.Current.LoadCar(car, true);
                    } else {
                        MainPage.Current.AddPopup(new QuestionPopup("Sorry!", "There was an error while importing. Please check your code and try again.", "Close", null, null, null), -1);
                    }
                } else MainPage.Current.AddPopup(new QuestionPopup("Incorrect Code", "Please enter a valid 10 digit code containing only numbers.", "Close", null, null, (i) => { ImportLogbook(t); }), -1);
            }), -1);
		}

		/// <summary>
		/// The car name and CSV text are uploaded, and the server's reply yields the code that
		/// another device uses to import the logbook.
		/// </summary>
		async Task ExportLogbook(string data) {
			
            var cancel = false;
            var loader = new LoadingPopup("Exporting Logbook", "Please wait while your logbook is being uploaded...", (c) => { cancel = c; });
            MainPage.Current.AddPopup(loader, -1);

			var url = Kore.url + "savelog.php?version=" + Kore.Ver;
			var keys = new string[] { "name", "data" };
			var values = new string[] { Logbook.Current.CurrentCar.name, data };
			var res = await Downloader.Post(url, keys, values);

			loader.Close();
			// After a cancel the reply is ignored, even if the upload succeeded.
			if (cancel) return;
			// A null, empty or "<error>"-containing reply counts as a failure.
			if (res == null || res.Contains("<error>") || res.Length == 0) MainPage.Current.AddPopup(new QuestionPopup("Sorry!", "There was an error while uploading.\nPlease try again later.", "Close", null, null, null), -1);
			else {
				// The code is what remains after dropping the first 7 and last 8 characters of the
				// reply. For example, a 25-character reply yields the 10 characters starting at
				// index 7.
				var logId = res.Substring(7, res.Length - 7 - 8);
				MainPage.Current.AddPopup(new QuestionPopup("Export Complete", "Use the button below to save the logbook onto your device.\n\nTo import on a new device:\nOpen SolroNia on the new device, tap Logbook at the bottom, tap 'Change' vehicle, select 'Import', enter code: " + logId + "\n\nThe code and save link will only be valid for 48 hours.\n", "Save CSV", "Close", null, button => {
					// Button 0 ("Save CSV") opens the exported file's link, built from the same
					// code, and does not await it.
					if (button == 0) {
						_ = Launcher.OpenAsync(new Uri(Kore.urlLogs + logId + ".csv"));
					}
				}), -1);
			}
		}

		/// <summary>
		/// Both graphs get new canvas pages, which are then painted through their PaintSurface
		/// handlers.
		/// </summary>
		public void RefreshGraphs(){
			RefreshEcon();
            RefreshDist();
		}

        void RefreshEcon() {
            AddGraphPieces(AbsGraphEcon, ScrollGraphEconomy, Economy_PaintSurface);
        }

        void RefreshDist() {
            AddGraphPieces(AbsGraphDist, ScrollGraphDistance, Distance_PaintSurface);
        }

        // One canvas per graphPieceWidth of graph; the paint handlers find their piece by index.
        void AddGraphPieces(AbsoluteLayout graph, ScrollView scroll, EventHandler<SKPaintSurfaceEventArgs> paint) {
            // Each plotted step pairs an entry with the next one, so there is one point fewer than
            // there are entries. Without a loaded car the result is -1.
            var points = (Logbook.Current.CurrentCarVM?.history.Count ?? 0) - 1;
            // Each point takes 30 units. For example, 40 entries give 39 × 30 = 1170 units, and
            // 1170 / 480 rounds up to 3 pages. With 0 or 1 entries the ceiling is 0, so no pages
            // are made and the scroll view is hidden.
            var pieces = (int)Math.Ceiling(points * 30d / graphPieceWidth);
            graph.AddCanvasPages(pieces, graphPieceWidth, paint);
            graph.WidthRequest = pieces * graphPieceWidth;
            scroll.IsVisible = pieces > 0;
        }

        /// <summary>
        /// Every page draws the full series. The page's own offset slides its part into view, so
        /// adjacent pages join into one continuous graph.
        /// </summary>
        void Distance_PaintSurface(object sender, SKPaintSurfaceEventArgs e) {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear();

            try {
                // The minimums start at int.MaxValue and the maximums at 0, and the loop covers
                // the same Count − 1 entries that are plotted.
                double minCost = int.MaxValue; double maxCost = 0;
                double minDist = int.MaxValue; double maxDist = 0;
                double minLitres = int.MaxValue; double maxLitres = 0;
                
                for (int h = 0; h < Logbook.Current.CurrentCarVM.history.Count - 1; h++){
                    var hh = Logbook.Current.CurrentCarVM.history[h];
                    // The distance range comes from the odometer difference between each entry and
                    // the next one. That range then scales the DistanceBetween values that are
                    // drawn.
                    minDist = Math.Min(minDist, hh.odometer - Logbook.Current.CurrentCarVM.history[h + 1].odometer);
                    maxDist = Math.Max(maxDist, hh.odometer - Logbook.Current.CurrentCarVM.history[h + 1].odometer);
                    minLitres = Math.Min(hh.litres, minLitres);
                    maxLitres = Math.Max(hh.litres, maxLitres);
                    minCost = Math.Min(hh.cost, minCost);
                    maxCost = Math.Max(hh.cost, maxCost);
                }

                float density = (float)DeviceDisplay.MainDisplayInfo.Density;
                // The value range maps onto the canvas height minus 50 pixels, leaving 25 pixels
                // above and below the plotted values.
                var pixelsPerUnit = (e.Info.Height - 50) / (float)(maxDist - minDist);

                canvas.DrawRect(new SKRect(0,0, e.Info.Width, e.Info.Height), graphLine);
                // Horizontal grid lines are drawn at 50, 100, 150 and 200 pixels.
                for (int i = 1; i < 5; i++) {
                    canvas.DrawLine(new SKPoint(0, i * 50), new SKPoint(e.Info.Width, i * 50), graphLine);
                }

                int index = (AbsGraphDist.Children.IndexOf(sender as SKCanvasView));
                // Page index times the page width in pixels gives the left shift. For example,
                // page 2 at density 2 starts at −1920.
                var current = 0 - (index * (graphPieceWidth * density));

                // The fill alpha is 60 minus 20 for each shown series: one series gives 40, and
                // all three give 0.
                var transparency = (byte)(60 - (showDistance ? 20 : 0) - (showCost ? 20 : 0) - (showLitres ? 20 : 0));

                // Draw distance
                var pathDist = new SKPath();
                if (showDistance) {
                    // The path starts 100 pixels left of the first point, at history[1]'s height,
                    // so the line comes in from off-canvas.
                    pathDist.MoveTo(current - 100, e.Info.Height - 25 - (float)(Logbook.Current.CurrentCarVM.history[1].DistanceBetween - minDist) * pixelsPerUnit);
                    for (int h = 0; h < Logbook.Current.CurrentCarVM.history.Count - 1; h++) {
                        // Vertical grid lines are drawn every 30 units and are not shifted by
                        // current.
                        canvas.DrawLine(new SKPoint(h * (30 * density), 0), new SKPoint(h * (30 * density), e.Info.Height), graphLine);

                        var hh = Logbook.Current.CurrentCarVM.history[h];
                        // Only the first entry gets an extra point at x = current, so entry 0 is
                        // drawn as a flat step from x = current to the next 30-unit position.
                        // Every entry h then lands at step h + 1.
                        if (h == 0) {
                            pathDist.LineTo(current + (h + 0) * (30 * density), e.Info.Height - 25 - (float)(hh.DistanceBetween - minDist) * pixelsPerUnit);
                        }
                        pathDist.LineTo(current + (h + 1) * (30 * density), e.Info.Height - 25 - (float)(hh.DistanceBetween - minDist) * pixelsPerUnit);
                    }
                    // From the last point, the path moves 100 pixels right and below the canvas,
                    // then back to the left start, and closes. The shape is the area under the
                    // line, used for the fill.
                    pathDist.RLineTo(100, e.Info.Height + 100);
                    pathDist.LineTo(current - 100, e.Info.Height + 100);
                    pathDist.Close();
                    canvas.DrawPath(pathDist, new SKPaint { Shader = SKShader.CreateColor(new SKColor(75, 165, 63, transparency)) });
                }

                // Draw litres
                var pathLitres = new SKPath();
                if (showLitres){
                    // The litres series is rescaled to its own range. The cost series further down
                    // is rescaled the same way, so each series fills the full height.
                    pixelsPerUnit = (e.Info.Height - 50) / (float)(maxLitres - minLitres);
                    pathLitres = new SKPath();
                    pathLitres.MoveTo(current - 100, e.Info.Height - 25 - (float)(Logbook.Current.CurrentCarVM.history[1].litres - minLitres) * pixelsPerUnit);
                    for (int h = 0; h < Logbook.Current.CurrentCarVM.history.Count - 1; h++) {
                        canvas.DrawLine(new SKPoint(h * (30 * density), 0), new SKPoint(h * (30 * density), e.Info.Height), graphLine);

                        var hh = Logbook.Current.CurrentCarVM.history[h];
                        if (h == 0) {
                            pathLitres.LineTo(current + (h + 0) * (30 * density), e.Info.Height - 25 - (float)(hh.litres - minLitres) * pixelsPerUnit);
                        }
                        pathLitres.LineTo(current + (h + 1) * (30 * density), e.Info.Height - 25 - (float)(hh.litres - minLitres) * pixelsPerUnit);
                    }
                    pathLitres.RLineTo(100, e.Info.Height + 100);
                    pathLitres.LineTo(current - 100, e.Info.Height + 100);
                    pathLitres.Close();
                    canvas.DrawPath(pathLitres, new SKPaint { Shader = SKShader.CreateColor(new SKColor(26, 133, 255, transparency)) });
                }

                // Draw cost
                var pathCost = new SKPath();
                if (showCost){
                    pixelsPerUnit = (e.Info.Height - 50) / (float)(maxCost - minCost);
                    pathCost = new SKPath();
                    pathCost.MoveTo(current - 100, e.Info.Height - 25 - (float)(Logbook.Current.CurrentCarVM.history[1].cost - minCost) * pixelsPerUnit);
                    for (int h = 0; h < Logbook.Current.CurrentCarVM.history.Count - 1; h++) {
                        canvas.DrawLine(new SKPoint(h * (30 * density), 0), new SKPoint(h * (30 * density), e.Info.Height), graphLine);

                        var hh = Logbook.Current.CurrentCarVM.history[h];
                        if (h == 0) {
                            pathCost.LineTo(current + (h + 0) * (30 * density), e.Info.Height - 25 - (float)(hh.cost - minCost) * pixelsPerUnit);
                        }
                        pathCost.LineTo(current + (h + 1) * (30 * density), e.Info.Height - 25 - (float)(hh.cost - minCost) * pixelsPerUnit);
                    }
                    pathCost.RLineTo(100, e.Info.Height + 100);
                    pathCost.LineTo(current - 100, e.Info.Height + 100);
                    pathCost.Close();
                    canvas.DrawPath(pathCost, new SKPaint { Shader = SKShader.CreateColor(new SKColor(255, 0, 0, transparency)) });
                }

                // The outlines are drawn after all three fills, so every line sits above every
                // fill.
                if (showDistance) canvas.DrawPath(pathDist, new SKPaint { Color = new SKColor(75, 165, 63), IsStroke = true, StrokeCap = SKStrokeCap.Round, StrokeWidth = 5, IsAntialias = true });
                if (showLitres) canvas.DrawPath(pathLitres, new SKPaint { Color = new SKColor(26, 133, 255), IsStroke = true, StrokeCap = SKStrokeCap.Round, StrokeWidth = 5, IsAntialias = true });
                if (showCost) canvas.DrawPath(pathCost, new SKPaint { Color = SKColors.Red, IsStroke = true, StrokeCap = SKStrokeCap.Round, StrokeWidth = 5, IsAntialias = true });

                pathLitres.Dispose();
                pathCost.Dispose();
                pathDist.Dispose();
            } catch (Exception) { canvas.Clear(); ScrollGraphDistance.IsVisible = false;}
        }

        void Economy_PaintSurface(object sender, SKPaintSurfaceEventArgs e) {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear();

            try {
                // The economy range comes from the view model rather than from this history loop.
                double maxKml = Logbook.Current.CurrentCarVM.maxKmL;
                double minKml = Logbook.Current.CurrentCarVM.minKmL;
                float density = (float)DeviceDisplay.MainDisplayInfo.Density;
                float pixelsPerKml = (e.Info.Height - 50) / (float)(maxKml - minKml);

                canvas.DrawRect(new SKRect(0, 0, e.Info.Width + 100, e.Info.Height), graphLine);

                for (int h = 1; h < 5; h++) {
                    canvas.DrawLine(new SKPoint(0, h * 50), new SKPoint(e.Info.Width, h * 50), graphLine);
                }

                var path = new SKPath();
                int index = (AbsGraphEcon.Children.IndexOf(sender as SKCanvasView));
                float current = 0 - (index * (graphPieceWidth * density));
                // The path is built the same way as the distance series: it enters from 100 pixels
                // left and closes below the canvas for the fill.
                path.MoveTo(current - 100, e.Info.Height - 25 - (float)(Logbook.Current.CurrentCarVM.history[1].kml - minKml) * pixelsPerKml);
                for (int h = 0; h < Logbook.Current.CurrentCarVM.history.Count - 1; h++) {
                    canvas.DrawLine(new SKPoint(h * (30 * density), 0), new SKPoint(h * (30 * density), e.Info.Height), graphLine);

                    var hh = Logbook.Current.CurrentCarVM.history[h];
                    if (h == 0) {
                        path.LineTo(current + (h + 0) * (30 * density), e.Info.Height - 25 - (float)(hh.kml - minKml) * pixelsPerKml);
                    }
                    path.LineTo(current + (h + 1) * (30 * density), e.Info.Height - 25 - (float)(hh.kml - minKml) * pixelsPerKml);
                }
                path.RLineTo(100, e.Info.Height + 100);
                path.LineTo(current - 100, e.Info.Height + 100);
                path.Close();
                
                // The gradient runs from semi-transparent red at y = 25 to green at 70% of the way
                // toward the bottom margin. It is clamped beyond those points.
                gradient.Shader = SKShader.CreateLinearGradient(new SKPoint(0,25), new SKPoint(0, e.Info.Height-25), new SKColor[] { new SKColor(255, 0, 0, 50), new SKColor(75, 165, 63, 50) }, new float[] { 0, 0.7f }, SKShaderTileMode.Clamp);
                // The fill is drawn first and the green stroke on top.
                canvas.DrawPath(path, gradient);
                canvas.DrawPath(path, stroke);
                path.Dispose();

            } catch (Exception) { canvas.Clear(); ScrollGraphEconomy.IsVisible = false; }

            
        }

        void BtnLitres_Clicked(object sender, EventArgs e) {
            showLitres = !showLitres;
            // The legend box is dimmed to 0.2 while litres are hidden. Rebuilding the pages makes
            // them repaint with the new flag.
            BoxLitres.Opacity = BoxLitres.Opacity == 1 ? 0.2 : 1d;
            RefreshDist();
        }

        void BtnDateStart_Clicked(object sender, EventArgs e) {
            var current = Preferences.Get("logbookDateStart", int.MinValue);
            // The picker opens on the stored start date, or on today when none is set.
            if (current == int.MinValue) current = Time.NowDay;
            var d = new DatePickerView(current, (day) => {
                // A positive day stores the new start. The reset result, -2, restores the
                // int.MinValue sentinel. Any other value changes nothing. Both changes reload the
                // current car.
                if (day > 0) {
					Preferences.Set("logbookDateStart", day);
					LblDateStart.Text = Time.DayToString(day);
                	Logbook.Current.LoadCar(Logbook.Current.CurrentCar, false);
                } else if (day == -2) {
					Preferences.Set("logbookDateStart", int.MinValue);
					LblDateStart.Text = "Not set";
                	Logbook.Current.LoadCar(Logbook.Current.CurrentCar, false);
                }
            });
            d.ShowResetButton();
            MainPage.Current.AddPopup(d, 300);
        }
	}
}
