/*
 * Keeps the settings for text drawn onto an image, edits them through a property grid, and turns
 * them into ready-to-use System.Drawing objects. The editable values live in plain fields. Each
 * setter refreshes the derived brush, string format or start point, or clears the cached font so
 * TextFont rebuilds it on the next read. The derived objects are excluded from serialization, and
 * the font family is persisted through the hidden FontFamilyString. When a field is zero or empty,
 * the getters fall back to a size of 18, white text and Arial.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using Polenter.Serialization;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.ComponentModel.DataAnnotations;

namespace SyvoMex.Common.Infrastructure.Entities
{
    [Serializable]
    [DisplayName("Text Overlay Setting")]
    public class TextOverlayEntity : BindableEntityBase
    {
        private string textTemplate;
        private int fontSize;
        private Color textColor;
        private string fontFamilyString;
        private bool fontWeightBold;
        private TextAlignment textAlignment;
        private int textOriginX;
        private int textOriginY;

        private StringFormat textStringFormat;
        private PointF textStartPoint;
        private SolidBrush textColorBrush;
        private System.Drawing.Font textFont;

        /// <summary>
        /// TextStartPoint is not set here; it stays at (0,0), which matches the zero origin fields,
        /// until an origin setter runs.
        /// </summary>
        public TextOverlayEntity()
        {
            // TextColor still holds its all-zero default here, so its getter yields white and the
            // initial brush is opaque white.
            TextColorBrush = new SolidBrush(System.Drawing.Color.FromArgb(TextColor.A, TextColor.R, TextColor.G, TextColor.B));

            // textAlignment is still its default, Left, which maps to Near; LineAlignment Near
            // anchors the top of the text at the start point.
            TextStringFormat = new StringFormat
            {
                Alignment = GetStringAlignmentFromTextAlignment(textAlignment),
                LineAlignment = StringAlignment.Near
            };
        }


        [Browsable(true)]
        [DisplayName("Displayed Text Template")]
        [Description("The text to be displayed on the image.")]
        [PropertyOrder(1)]
        public string TextTemplate
        {
            get { return textTemplate; }
            set { SetProperty(ref textTemplate, value); }
        }

        [Browsable(true)]
        [DisplayName("Font Size")]
        [Description("The font size of the text to be displayed.")]
        [PropertyOrder(5)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int FontSize
        {
            get
            {
                // A stored 0 means unset, so both a fresh instance and an explicit 0 report 18.
                // The Range attribute describes valid input, but this setter does not enforce it.
                if (fontSize == 0)
                {
                    return 18;
                }
                return fontSize;
            }
            set
            {
                SetProperty(ref fontSize, value);
                // Dropping the cached font makes TextFont rebuild it with the new size.
                textFont = null;
            }
        }

        [Browsable(true)]
        [DisplayName("Displayed Text Color")]
        [Description("The color of the displayed text.")]
        [PropertyOrder(10)]
        public Color TextColor
        {
            get
            {
                // Channels are bytes, so the sum is zero only for fully transparent black, the
                // default value; that colour is read back as white.
                if (textColor.A + textColor.R + textColor.G + textColor.B == 0)
                {
                    return Colors.White;
                }
                return textColor;
            }
            set
            {
                SetProperty(ref textColor, value);
                // The brush is rebuilt from the value as given, copying the WPF colour to a GDI+
                // colour channel by channel.
                TextColorBrush = new SolidBrush(System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B));
            }
        }

        [Browsable(true)]
        [ExcludeFromSerialization]
        [DisplayName("Displayed Text Font Family")]
        [Description("The font family of the displayed.")]
        [PropertyOrder(15)]
        public FontFamily FontFamily
        {
            get
            {
                // A new FontFamily is built from the stored name on every read.
                if (!String.IsNullOrWhiteSpace(fontFamilyString))
                {
                    return new FontFamily(fontFamilyString);
                }

                return new FontFamily("Arial");
                
            }
            set
            {
                // Only the family's string form is kept, and it is serialized through
                // FontFamilyString.
                SetProperty(ref fontFamilyString, value.ToString());
                textFont = null;
            }
        }


        [Browsable(true)]
        [DisplayName("Displayed Text Font Weight Bold")]
        [Description("Tick to show text in bold letters.")]
        [PropertyOrder(20)]
        public bool FontWeightBold
        {
            get { return fontWeightBold; }
            set
            {
                SetProperty(ref fontWeightBold, value);
                textFont = null;
            }
        }

        [Browsable(true)]
        [DisplayName("Displayed Text Alignment")]
        [Description("The text alingment of the displayed text")]
        [PropertyOrder(25)]
        public TextAlignment TextAlignment
        {
            get { return textAlignment; }
            set
            {
                SetProperty(ref textAlignment, value);
                // The StringFormat is replaced rather than edited, so code holding the old
                // instance keeps the previous alignment.
                TextStringFormat = new StringFormat
                {
                    Alignment = GetStringAlignmentFromTextAlignment(value),
                    LineAlignment = StringAlignment.Near
                };
            }
        }

        [Browsable(true)]
        [DisplayName("Displayed Text Startpoint X")]
        [Description("The horizontal distance of the text startpoint from the top left corner in pixel.")]
        [PropertyOrder(30)]
        public int TextOriginX
        {
            get { return textOriginX; }
            set
            {
                SetProperty(ref textOriginX, value);
                // Both origin setters rebuild the point from both current coordinates, so setting
                // X and then Y leaves the point at the final pair.
                TextStartPoint = new PointF(textOriginX, TextOriginY);
            }
        }

        [Browsable(true)]
        [DisplayName("Displayed Text Startpoint Y")]
        [Description("The vertical distance of the text startpoint from the top left corner in pixel.")]
        [PropertyOrder(35)]
        public int TextOriginY
        {
            get { return textOriginY; }
            set
            {
                SetProperty(ref textOriginY, value);
                TextStartPoint = new PointF(textOriginX, TextOriginY);
            }
        }



        /// <summary>
        /// Serialized, hidden counterpart of FontFamily; restoring it also clears the cached font.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string FontFamilyString
        {
            get { return fontFamilyString; }
            set
            {
                SetProperty(ref fontFamilyString, value);
                textFont = null;
            }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public StringFormat TextStringFormat  
        {
            get { return textStringFormat; }
            set { SetProperty(ref textStringFormat, value); }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public PointF TextStartPoint
        {
            get { return textStartPoint; }
            set { SetProperty(ref textStartPoint, value); }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public SolidBrush TextColorBrush
        {
            get { return textColorBrush; }
            set { SetProperty(ref textColorBrush, value); }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Font TextFont
        {
            get
            {
                // The font is built lazily from FontFamily, FontWeightBold and FontSize; the
                // defaults give Arial, 18, Regular. The size is passed without a unit, so
                // System.Drawing reads it as points.
                if (textFont == null)
                {
                    var typeface = new System.Windows.Media.Typeface(FontFamily, FontStyles.Normal,
                        FontWeightBold ? FontWeights.Bold : FontWeights.Normal,
                        FontStretches.Normal);

                    // The WPF typeface carries only the family name and weight across: bold maps
                    // to FontStyle.Bold and any other weight to Regular.
                    textFont = new Font(typeface.FontFamily.ToString(), FontSize, typeface.Weight == FontWeights.Bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
                }

                return textFont;

            }
            set { SetProperty(ref textFont, value); }
        }


        /// <summary>
        /// Maps WPF alignment to GDI+: Right gives Far, Center and Justify both give Center, and
        /// Left or any other value gives Near.
        /// </summary>
        private StringAlignment GetStringAlignmentFromTextAlignment(TextAlignment textAlignment)
        {
            switch (textAlignment)
            {
                case TextAlignment.Center:
                    return StringAlignment.Center;
                case TextAlignment.Right:
                    return StringAlignment.Far;
                case TextAlignment.Justify:
                    return StringAlignment.Center;
                default: return StringAlignment.Near;
            }
        }
    }
}
