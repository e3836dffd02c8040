/*
 * Holds a fixed camera ID, name and serial number, set once in the constructor, and formats them
 * as a display label.
 */
namespace SyvoMex.Modules.Main.Model.CameraSelectors
{
    public class CameraSelectionInfo
    {
        private readonly string _cameraId;
        private readonly string _cameraName;
        private readonly string _serial;

        /// <summary>
        /// Stores the values as given, with no null or empty check.
        /// </summary>
        public CameraSelectionInfo(string id, string name, string serial)
        {
            this._cameraId = id;
            this._cameraName = name;
            this._serial = serial;
        }

        public string CameraId
        {
            get { return _cameraId; }
        }

        public string CameraName
        {
            get { return _cameraName; }
        }

        public string Serial
        {
            get { return _serial; }
        }

        public override string ToString()
        {
            // With name "Cam" and serial "123" this gives "Cam (S/N 123)"; a null, empty or
            // whitespace serial gives just "Cam".
            return string.IsNullOrWhiteSpace(_serial) ? _cameraName : _cameraName + " (S/N " + _serial + ")";
        }
    }
}
