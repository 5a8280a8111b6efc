/*
 * Lets a user edit up to ten rounding points for one side of the decimal point as text, and
 * returns the non-empty ones. The constructor copies a rounding level's range bounds and points,
 * and the Points setter pads the list to ten entries so that P1 to P10 can each read and write a
 * fixed index. Each P getter formats through StringFromDecimal, which blanks zeros. The Points
 * getter stops at the first zero, so a cleared box ends the list. On the left side the first point
 * is kept even when it is zero.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Models.Rounding;
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// ImplementIDataErrorInfo asks the DevExpress POCO generator to add IDataErrorInfo to the
    /// generated subclass.
    /// </summary>
    [POCOViewModel(ImplementIDataErrorInfo = true)]
    public class RoundRightLeftViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the points list that P1 to P10 read and write by index. Until the Points setter
        /// runs it is empty, and any P getter would throw.
        /// </summary>
        private List<decimal> points = new();

        /// <summary>
        /// Protected because instances come from Create, which builds the DevExpress POCO subclass
        /// that raises change notifications for the virtual properties.
        /// </summary>
        protected RoundRightLeftViewModel(RoundingLevel roundingLevelC, RoundingSideOfDecimal roundingSideOfDecimal)
        {
            // Must be set first: StringFromDecimal reads SideOfDecimal when it formats the range
            // bounds just below.
            SideOfDecimal = roundingSideOfDecimal;

            // Position 99 is above 1, so on the left side a zero range bound shows as empty.
            FromValue = StringFromDecimal(roundingLevelC.FromValue, 99);
            ToValue = StringFromDecimal(roundingLevelC.ToValue, 99);
            // Goes through the Points setter, which pads the list to ten entries before any P
            // property is bound.
            Points = roundingLevelC.Points;
        }

        #region Properties

        public virtual string FromValue { get; set; }

        public virtual bool IsValid { get; set; }

        /// <summary>
        /// P1 is position 1, the only position StringFromDecimal lets show "0" on the left side.
        /// </summary>
        public virtual string P1
        {
            get { return StringFromDecimal(points[0], 1); }
            set
            {
                // A failed parse leaves result at 0, so unreadable text clears the point, and the
                // Points getter stops there.
                decimal.TryParse(value, out decimal result);
                points[0] = result;
                RaisePropertyChanged("P1");
            }
        }

        public virtual string P10
        {
            get { return StringFromDecimal(points[9], 10); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[9] = result;
                RaisePropertyChanged("P10");
            }
        }

        public virtual string P2
        {
            get { return StringFromDecimal(points[1], 2); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[1] = result;
                RaisePropertyChanged("P2");
            }
        }

        public virtual string P3
        {
            get { return StringFromDecimal(points[2], 3); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[2] = result;
                RaisePropertyChanged("P3");
            }
        }

        public virtual string P4
        {
            get { return StringFromDecimal(points[3], 4); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[3] = result;
                RaisePropertyChanged("P4");
            }
        }

        public virtual string P5
        {
            get { return StringFromDecimal(points[4], 5); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[4] = result;
                RaisePropertyChanged("P5");
            }
        }

        public virtual string P6
        {
            get { return StringFromDecimal(points[5], 5); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[5] = result;
                RaisePropertyChanged("P6");
            }
        }

        public virtual string P7
        {
            get { return StringFromDecimal(points[6], 7); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[6] = result;
                RaisePropertyChanged("P7");
            }
        }

        public virtual string P8
        {
            get { return StringFromDecimal(points[7], 8); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[7] = result;
                RaisePropertyChanged("P8");
            }
        }

        public virtual string P9
        {
            get { return StringFromDecimal(points[8], 9); }
            set
            {
                decimal.TryParse(value, out decimal result);
                points[8] = result;
                RaisePropertyChanged("P9");
            }
        }

        /// <summary>
        /// Builds a new list on each read. It copies points in order up to the first zero and
        /// leaves out that zero and everything after it. For example, on the right side [5, 10, 0,
        /// 20, 0, …] gives [5, 10].
        /// </summary>
        public List<decimal> Points
        {
            get
            {
                List<decimal> pts = new List<decimal>();

                for (int i = 0; i < points.Count; i++)
                {
                    decimal pt = points[i];

                    // On the left side index 0 is always copied, even when zero. So [0, 5, 0, …]
                    // gives [0, 5], but a left-side list of all zeros still gives [0].
                    if (SideOfDecimal == RoundingSideOfDecimal.Left && i == 0)
                    {
                        pts.Add(pt);
                    }
                    else
                    {
                        if (pt == 0m)
                        {
                            break;
                        }

                        pts.Add(pt);
                    }
                }

                return pts;
            }
            // Keeps the list it is given rather than a copy, so later P edits change the caller's
            // list too. A list longer than ten is kept whole.
            set
            {
                points = value;
                // Pads with zeros up to ten entries so that index 9 (P10) is always valid.
                while (points.Count < 10)
                {
                    points.Add(0);
                }
            }
        }

        public virtual RoundingSideOfDecimal SideOfDecimal { get; set; }

        public virtual string ToValue { get; set; }

        #endregion Properties

        #region Helpers
        /// <summary>
        /// The only way to build one outside subclasses. ViewModelSource.Create returns the
        /// generated POCO subclass.
        /// </summary>
        public static RoundRightLeftViewModel Create(RoundingLevel roundingLevelC, RoundingSideOfDecimal roundingSideOfDecimal)
        {
            return ViewModelSource.Create(() => new RoundRightLeftViewModel(roundingLevelC, roundingSideOfDecimal));
        }

        /// <summary>
        /// Zero shows as empty, except for the first point on the left side, which shows "0".
        /// </summary>
        private string StringFromDecimal(decimal value, int position)
        {
            // On the right side any zero is shown as an empty box, whatever its position.
            if (SideOfDecimal == RoundingSideOfDecimal.Right)
            {
                if (value == 0m)
                {
                    return string.Empty;
                }

                return value.ToString();
            }
            else
            {
                // On the left side only positions above 1 blank a zero. Position 1 shows "0", and
                // the constructor's position 99 blanks a zero range bound.
                if (value == 0m &&
                    position > 1)
                {
                    return string.Empty;
                }

                return value.ToString();
            }
        }
        #endregion Helpers
    }
}
