/*
 * Holds one car and its refuelling history, and turns them into display statistics: totals,
 * averages, and the minimum and maximum of distance, litres, cost and fuel economy. The history
 * must be ordered newest first, because every distance is computed as history[i].odometer minus
 * history[i + 1].odometer. Distance, litres and cost figures are computed on each read. The
 * economy summaries, by contrast, are stored strings that change only when UpdateEconomy runs.
 * That method also raises change notices for every statistic and then asks the logbook view to
 * redraw its graphs.
 */
using SolroNia.Models;
using System;
using System.Collections.ObjectModel;

namespace SolroNia.ViewModels
{
    public class MyCarVM : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subscriber exceptions are swallowed so that statistic refreshes never throw.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Car whose name CarName shows; while it is null, CarName returns empty text.
        /// </summary>
        public MyCar car;
        /// <summary>
        /// Refuelling entries for the car, newest first. This class does not listen for collection
        /// changes, so UpdateEconomy must be called after edits to refresh the bound statistics.
        /// </summary>
        public ObservableCollection<History> history = new ObservableCollection<History>();



        public MyCarVM()
        {

        }

        
        public string CarName
        {
            get
            {
                return car?.name ?? "";
            }
        }

        /// <summary>
        /// Economy averages as display text. Only UpdateEconomy writes them, and they are empty
        /// when no entry qualifies.
        /// </summary>
        public string KmPerL { get; set; }
        public string LPer100Km { get; set; }
        public string KmPerDollar { get; set; }
        public string DollarPer100Km { get; set; }
        /// <summary>
        /// Lowest and highest km/L, set by UpdateEconomy. minKmL stays double.MaxValue when no
        /// entry has a positive kml.
        /// </summary>
        public double minKmL;
        public double maxKmL;

        /// <summary>
        /// Averages per gap between consecutive entries, since n entries have n - 1 gaps. Odometers
        /// 1500, 1200, 1000 give 500 over 2 gaps, shown as "250 km". A single entry gives a total
        /// of 0 and so returns empty text.
        /// </summary>
        public string AverageDistance {
            get
            {
                if (history == null || history.Count == 0)
                    return "";
                double dist = GetTotalDistance();
                return (dist <= 0) ? "" : ((int)(dist/(history.Count-1))).ToString("N0") + " km";
            }
        }

        /// <summary>
        /// Sums every entry's litres and divides by the number of gaps, n - 1, as AverageDistance
        /// does. Litres of 40, 35 and 30 give 105 / 2 = "52.5 L". A single entry has no gap, so
        /// it gives empty text here and in AverageCost.
        /// </summary>
        public string AverageLitres {
            get
            {
                if (history == null || history.Count < 2)
                    return "";

                double total = GetTotalLitres();
                return (total <= 0) ? "" : (total / (history.Count-1)).ToString("0.0") + " L";
            }
        }

        public string AverageCost {
            get
            {
                if (history == null || history.Count < 2)
                    return "";

                double total = GetTotalCost();
                return (total <= 0) ? "" : (total / (history.Count-1)).ToString("$0.00");
            }
        }


        public string TotalDistance {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                double dist = GetTotalDistance();
                // A negative total gives empty text; a zero total shows "0 km".
                return (dist < 0) ? "" : ((int)dist).ToString("N0") + " km";
            }
        }

        /// <summary>
        /// Sums the gaps between neighbouring readings. The sum reduces to the first reading minus
        /// the last, so the result depends on the list being newest first. Readings 1500, 1200,
        /// 1000 give 300 + 200 = 500.
        /// </summary>
        private double GetTotalDistance()
        {
            double totalDistance = 0;
            for (int i = 0; i < history.Count-1; i ++)
            {
                totalDistance+= (history[i].odometer - history[i + 1].odometer);
            }
            return totalDistance;
        }


        public string TotalLitres {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                return GetTotalLitres().ToString("N1") + " L";
            }
        }

        private double GetTotalLitres()
        {
            double total = 0;
            foreach (History h in history)
                total += h.litres;
            return total;
        }

        public string TotalRefills
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                return history.Count.ToString("N0");
            }
        }

        public string TotalCost
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                double total = GetTotalCost();

                // N2 adds grouping and two decimals: 1234.5 becomes "$1,234.50" in an English
                // culture.
                return "$" + total.ToString("N2");
            }
        }

        private double GetTotalCost()
        {
            double total = 0;
            foreach (History h in history)
                total += h.cost;
            return total;
        }

        /// <summary>
        /// Economy extremes as display text, written only by UpdateEconomy.
        /// </summary>
        public string KmPerLMin { get; set; }
        public string LPer100KmMin { get; set; }
        public string KmPerDollarMin { get; set; }
        public string DollarPer100KmMin { get; set; }
        public string KmPerLMax { get; set; }
        public string LPer100KmMax { get; set; }
        public string KmPerDollarMax { get; set; }
        public string DollarPer100KmMax { get; set; }

        public string DistanceMin
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                // int.MaxValue marks "no gap yet". With one entry the loop does not run, and the
                // method returns empty text. Every gap counts here, including zero or negative
                // ones.
                double min = int.MaxValue;

                for (int i = 0; i < history.Count-1; i++)
                {
                    min = Math.Min(min, (history[i].odometer - history[i + 1].odometer));
                }
                if (min == int.MaxValue) return "";

                return ((int)min).ToString() + " km";
            }
        }

        public string LitresMin
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                // Starting from int.MaxValue means any non-empty history returns its smallest
                // litres value.
                double min = int.MaxValue;

                foreach (History h in history)
                    min = Math.Min(h.litres, min);

                return min.ToString("0.0") + " L";
            }
        }

        public string CostMin
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                double min = int.MaxValue;

                foreach (History h in history)
                    min = Math.Min(h.cost, min);

                return min.ToString("$0.00");
            }
        }


        public string DistanceMax
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                // Starting at 0 means only a positive gap can become the maximum. If no positive
                // gap exists, the text is empty.
                double max = 0;

                for (int i = 0; i < history.Count-1; i++)
                {
                    max = Math.Max(max, (history[i].odometer - history[i + 1].odometer));
                }
                if (max == 0) return "";

                return ((int)max).ToString("N0") + " km";
            }
        }

        public string LitresMax
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                // Starting at 0 means only values above zero can replace it.
                double max = 0;

                foreach (History h in history)
                    max = Math.Max(h.litres, max);

                return max.ToString("0.0") + " L";
            }
        }

        public string CostMax
        {
            get
            {
                if (history == null || history.Count == 0)
                    return "";

                double max = 0;

                foreach (History h in history)
                    max = Math.Max(h.cost, max);

                return max.ToString("$0.00");
            }
        }

        

        /// <summary>
        /// Scans the history once to average the per-entry economy figures and find their minimum
        /// and maximum. It then stores the results as text, raises notices and refreshes the
        /// graphs. The averages are plain means of each qualifying entry's kml, l100, kmDollar and
        /// dollar100, not weighted by distance. Each History's figures must already be assigned,
        /// because this method only reads them.
        /// </summary>
        public void UpdateEconomy()
        {
            double kmpl = 0;
            double lp100 = 0;
            double kpd = 0;
            double dp100 = 0;
            double totalDistance = 0;
            minKmL = double.MaxValue;
            maxKmL = 0;
            double l100Min = double.MaxValue;
            double l100Max = 0;
            double kmDollarMin = double.MaxValue;
            double kmDollarMax = 0;
            double dollar100Min = double.MaxValue;
            double dollar100Max = 0;
            int averagedCount = 0;

            // Counts full fills seen so far, including the current entry. An entry is averaged
            // only once this count is positive, so entries before the first full fill in list
            // order are skipped.
            int fullFillsSeen = 0;
            for (int i = 0; i < history.Count; i++)
            {
                History h = history[i];
                if (h.full)
                    fullFillsSeen++;
                // An entry is averaged only if it is not the first, its reading is below the
                // previous entry's reading, and its kml is positive. Readings 1500 then 1200 with
                // kml 12 add 12 to kmpl and 300 to totalDistance.
                if (i > 0)
                {
                    if (fullFillsSeen > 0)
                    {
                        if (h.odometer < history[i-1].odometer)
                        {
                            if (h.kml > 0)
                            {
                                kmpl += h.kml;
                                dp100 += h.dollar100;
                                kpd += h.kmDollar;
                                lp100 += h.l100;
                                averagedCount += 1;
                                totalDistance += (history[i - 1].odometer - history[i].odometer);
                            }
                        }
                        
                    }
                }

                // Min and max ignore the averaging rules and consider every entry with a positive
                // figure. The min skips zeros, and the max rejects positive infinity, so an
                // infinite ratio never becomes the maximum.
                minKmL = (h.kml > 0 && h.kml < minKmL) ? h.kml : minKmL;
                maxKmL = (h.kml > maxKmL && h.kml < double.PositiveInfinity) ? h.kml : maxKmL;

                l100Min = (h.l100 > 0 && h.l100 < l100Min) ? h.l100 : l100Min;
                l100Max = (h.l100 > l100Max && h.l100 < double.PositiveInfinity) ? h.l100 : l100Max;

                kmDollarMin = (h.kmDollar > 0 && h.kmDollar < kmDollarMin) ? h.kmDollar : kmDollarMin;
                kmDollarMax = (h.kmDollar > kmDollarMax && h.kmDollar < double.PositiveInfinity) ? h.kmDollar : kmDollarMax;

                dollar100Min = (h.dollar100 > 0 && h.dollar100 < dollar100Min) ? h.dollar100 : dollar100Min;
                dollar100Max = (h.dollar100 > dollar100Max && h.dollar100 < double.PositiveInfinity) ? h.dollar100 : dollar100Max;
            }

            // totalDistance only gates the output. When no entry qualifies, it and averagedCount
            // stay 0, and the texts are empty instead of showing a 0/0 result. The infinity checks
            // hide an average whose sum included an infinite l100 or dollar100.
            KmPerL = (totalDistance > 0) ? (kmpl / averagedCount).ToString("N2") + " km" : "";
            LPer100Km = (totalDistance > 0 && !double.IsInfinity(lp100 / averagedCount)) ? (lp100 / averagedCount).ToString("0.00") + " L" : "";
            KmPerDollar = (totalDistance > 0) ? (kpd / averagedCount).ToString("N2") + " km" : "";
            DollarPer100Km = (totalDistance > 0 && !double.IsInfinity(dp100 / averagedCount)) ? (dp100 / averagedCount).ToString("$0.00") : "";

            // Sentinels that were never replaced give empty text.
            KmPerLMin = (minKmL < double.MaxValue) ? minKmL.ToString("N2") + " km" : "";
            KmPerLMax = (maxKmL > 0) ? maxKmL.ToString("N2") + " km" : "";
            LPer100KmMin = (l100Min < double.MaxValue) ? l100Min.ToString("0.00") + " L" : "";
            LPer100KmMax = (l100Max > 0 && !double.IsInfinity(l100Max)) ? l100Max.ToString("0.00") + " L" : "";
            KmPerDollarMin = (kmDollarMin < double.MaxValue) ? kmDollarMin.ToString("0.00") + " km" : "";
            KmPerDollarMax = (kmDollarMax > 0 && !double.IsInfinity(kmDollarMax)) ? kmDollarMax.ToString("N2") + " km" : "";
            DollarPer100KmMin = (dollar100Min < double.MaxValue) ? dollar100Min.ToString("$0.00") : "";
            DollarPer100KmMax = (dollar100Max > 0 && !double.IsInfinity(dollar100Max)) ? dollar100Max.ToString("$0.00") : "";

            NotifyPropertyChanged("KmPerL"); NotifyPropertyChanged("LPer100Km"); NotifyPropertyChanged("KmPerDollar"); NotifyPropertyChanged("DollarPer100Km");

            NotifyPropertyChanged("KmPerLMin"); NotifyPropertyChanged("KmPerLMax"); NotifyPropertyChanged("LPer100KmMin"); NotifyPropertyChanged("LPer100KmMax");
            NotifyPropertyChanged("KmPerDollarMin"); NotifyPropertyChanged("KmPerDollarMax"); NotifyPropertyChanged("DollarPer100KmMin"); NotifyPropertyChanged("DollarPer100KmMax");

            NotifyPropertyChanged("DistanceMin");
            NotifyPropertyChanged("DistanceMax");
            NotifyPropertyChanged("LitresMin");
            NotifyPropertyChanged("LitresMax");
            NotifyPropertyChanged("CostMin");
            NotifyPropertyChanged("CostMax");

            // Re-notifies the totals and averages that are computed on read.
            UpdateLabels();

            // Redraws the graphs through Views.Logbook.Current, after all statistic notices have
            // been raised.
            Views.Logbook.Current.RefreshGraphs();
            
            
        }

        /// <summary>
        /// Raises notices for the read-time statistics so that bindings recompute them from the
        /// current history.
        /// </summary>
        private void UpdateLabels()
        {
            NotifyPropertyChanged("AverageDistance");
            NotifyPropertyChanged("AverageLitres");
            NotifyPropertyChanged("AverageCost");

            NotifyPropertyChanged("TotalDistance");
            NotifyPropertyChanged("TotalRefills");
            NotifyPropertyChanged("TotalLitres");
            NotifyPropertyChanged("TotalCost");

            NotifyPropertyChanged("DistanceMin");
            NotifyPropertyChanged("LitresMin");
            NotifyPropertyChanged("CostMin");

            NotifyPropertyChanged("DistanceMax");
            NotifyPropertyChanged("LitresMax");
            NotifyPropertyChanged("CostMax");
        }

    }
}
