/*
 * Holds one star's name, altitude and azimuth together with its location in an image. It adds a
 * selection flag that can be set and a display line built from the name and the image coordinates.
 */
using System.Windows;

namespace SyvoMex.Modules.Main.ViewModels
{
    public class MatchStarEntity
    {
        #region Constructors

        public MatchStarEntity(double altitude, double azimuth, string name, Point imageLocation)
        {
            Altitude = altitude;
            Azimuth = azimuth;
            Name = name;
            ImageLocation = imageLocation;
            // Every new entity starts unselected.
            IsSelected = false;
        }

        #endregion

        public string Name { get; }
        public double Altitude { get; }
        public double Azimuth { get; }

        public string DisplayText
        {
            get
            {
                // Built again on each read from the current ImageLocation, so a later change to
                // the location shows up the next time this is read.
                return Name + @": info x = " + ImageLocation.X.ToString() + @" y = " + ImageLocation.Y.ToString();
            }
        }

        public Point ImageLocation { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; }
        }

    }

}
