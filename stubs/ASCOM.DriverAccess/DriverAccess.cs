// Stand-in for the ASCOM Platform's DriverAccess (COM drivers and the Chooser, not available here): the Chooser offers
// one simulated camera and one simulated weather device. The camera returns a synthetic frame of its sensor size whose
// signal grows with the exposure time and has a cooler that pulls the sensor temperature towards its set point; the
// weather device returns readings that change smoothly with the time of day.
using System;
using System.Threading;
using ASCOM.DeviceInterface;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message)
        {
        }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message)
        {
        }
    }
}

namespace ASCOM.DeviceInterface
{
    public enum SensorType
    {
        Monochrome,
        Color,
        RGGB,
        CMYG,
        CMYG2,
        LRGB
    }
}

namespace ASCOM.DriverAccess
{
    /// <summary>What both device kinds share: the device id (ProgID), connection and identity.</summary>
    public abstract class AscomDriver : IDisposable
    {
        private bool _connected;

        protected AscomDriver(string progId, string simulatorProgId)
        {
            // Only the simulator's ProgID is accepted, compared without regard to case, and any
            // other id throws DriverException. ASCOM's DriverAccess instead creates whatever
            // driver is registered under the ProgID it is given.
            if (!string.Equals(progId, simulatorProgId, StringComparison.OrdinalIgnoreCase))
            {
                throw new DriverException("No ASCOM driver is registered as '" + progId + "'. Available: " + simulatorProgId);
            }
            ProgId = simulatorProgId;
        }

        public string ProgId { get; }

        public bool Connected
        {
            get => _connected;
            // Setting this only changes a flag and never fails. In ASCOM, setting Connected makes
            // the driver connect to its device and can throw.
            set => _connected = value;
        }

        public abstract string Description { get; }
        public string Name => Description;

        public void Dispose()
        {
            // Only clears the connected flag. The ASCOM class also releases the driver's COM
            // object.
            _connected = false;
        }

        protected void CheckConnected()
        {
            if (!_connected)
            {
                throw new NotConnectedException(Description + " is not connected");
            }
        }
    }

    public class Camera : AscomDriver
    {
        public const string SimulatorProgId = "Simulator.Camera";
        private const double Ambient = 20.0;
        private readonly object _sync = new object();
        private DateTime _exposureStart;
        private double _exposureDuration;
        private bool _exposing;
        private bool _imageReady;
        private bool _lightFrame;
        private int[,] _image;
        private double _temperature = Ambient;
        private DateTime _temperatureTime = DateTime.UtcNow;
        private bool _coolerOn;
        private double _setTemperature = -10;
        private short _binX = 1, _binY = 1;
        private int _frame;

        public Camera(string progId) : base(progId, SimulatorProgId)
        {
            NumX = CameraXSize;
            NumY = CameraYSize;
        }

        /// <summary>The Chooser: there is one simulated camera, so it is the choice.</summary>
        public static string Choose(string cameraId) => SimulatorProgId;

        public override string Description => "Simulated ASCOM camera";
        public int CameraXSize => 1280;
        public int CameraYSize => 960;
        public double PixelSizeX => 3.75;
        public double PixelSizeY => 3.75;
        public int MaxADU => 65535;
        public SensorType SensorType => SensorType.Monochrome;
        public short BayerOffsetX => 0;
        public short BayerOffsetY => 0;
        public double ExposureMin => 0.001;
        public double ExposureMax => 3600;
        public bool CanAbortExposure => true;
        public bool CanSetCCDTemperature => true;
        public bool CanGetCoolerPower => true;
        public short MaxBinX => 2;
        public short MaxBinY => 2;
        public short Gain { get; set; } = 100;
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int NumX { get; set; }
        public int NumY { get; set; }

        public short BinX
        {
            get => _binX;
            set => _binX = value >= 1 && value <= MaxBinX ? value : throw new InvalidValueException("BinX " + value);
        }

        public short BinY
        {
            get => _binY;
            set => _binY = value >= 1 && value <= MaxBinY ? value : throw new InvalidValueException("BinY " + value);
        }

        public void StartExposure(double duration, bool light)
        {
            CheckConnected();
            if (duration < 0 || duration > ExposureMax)
            {
                throw new InvalidValueException("Exposure duration " + duration);
            }
            if (NumX < 1 || NumY < 1 || (StartX + NumX) * BinX > CameraXSize || (StartY + NumY) * BinY > CameraYSize)
            {
                throw new InvalidValueException("Subframe outside the sensor");
            }
            lock (_sync)
            {
                _exposureStart = DateTime.UtcNow;
                _exposureDuration = duration;
                _exposing = true;
                _imageReady = false;
                _image = null;
                _lightFrame = light;
            }
        }

        public void AbortExposure()
        {
            CheckConnected();
            lock (_sync)
            {
                _exposing = false;
                _imageReady = false;
            }
        }

        public bool ImageReady
        {
            get
            {
                CheckConnected();
                lock (_sync)
                {
                    // The frame is made only when this is polled after the duration has passed. An
                    // ASCOM camera finishes its exposure on its own.
                    if (_exposing && (DateTime.UtcNow - _exposureStart).TotalSeconds >= _exposureDuration)
                    {
                        Complete();
                    }
                    return _imageReady;
                }
            }
        }

        /// <summary>The last image as int[NumX, NumY] (x first).</summary>
        public object ImageArray
        {
            get
            {
                CheckConnected();
                if (!ImageReady)
                {
                    throw new ASCOM.DriverException("No image is ready");
                }
                return _image;
            }
        }

        public bool CoolerOn
        {
            get { CheckConnected(); return _coolerOn; }
            set { CheckConnected(); UpdateTemperature(); _coolerOn = value; }
        }

        public double SetCCDTemperature
        {
            get => _setTemperature;
            set => _setTemperature = value >= -50 && value <= 50 ? value : throw new InvalidValueException("SetCCDTemperature " + value);
        }

        public double CCDTemperature
        {
            get { CheckConnected(); return Math.Round(UpdateTemperature(), 1); }
        }

        /// <summary>Percent of cooling power needed to hold the current difference to ambient (at most 40 °C).</summary>
        public double CoolerPower
        {
            get { CheckConnected(); return _coolerOn ? Math.Round(Math.Min(100, Math.Max(0, (Ambient - UpdateTemperature()) / 40 * 100)), 1) : 0; }
        }

        private double UpdateTemperature()
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                var target = _coolerOn ? Math.Max(_setTemperature, Ambient - 40) : Ambient;
                _temperature += (target - _temperature) * (1 - Math.Exp(-(now - _temperatureTime).TotalSeconds / 10));
                _temperatureTime = now;
                return _temperature;
            }
        }

        private void Complete()
        {
            _exposing = false;
            _image = SyntheticFrame(_exposureDuration);
            _imageReady = true;
        }

        /// <summary>Bias plus dark current plus (for light frames) a sky gradient and a few stars, all growing with the exposure time, plus noise.</summary>
        private int[,] SyntheticFrame(double seconds)
        {
            var random = new Random(Interlocked.Increment(ref _frame));
            var gain = Gain / 100.0;
            var darkRate = 2.0 * Math.Pow(2, (UpdateTemperature() - Ambient) / 6);
            var image = new int[NumX, NumY];
            for (var x = 0; x < NumX; x++)
            {
                for (var y = 0; y < NumY; y++)
                {
                    var sx = (StartX + x) * BinX;
                    var sy = (StartY + y) * BinY;
                    var rate = darkRate;
                    if (_lightFrame)
                    {
                        rate += 200 + 150.0 * sy / CameraYSize;
                        // a fixed star field: a bright pixel group on a coarse pseudo-random grid
                        var cell = (sx / 32) * 7919 + (sy / 32) * 104729;
                        if ((cell % 13) == 0 && sx % 32 >= 15 && sx % 32 <= 17 && sy % 32 >= 15 && sy % 32 <= 17)
                        {
                            rate += 20000.0 / (1 + Math.Abs(sx % 32 - 16) + Math.Abs(sy % 32 - 16));
                        }
                    }
                    var value = 1000 + rate * seconds * gain * BinX * BinY + (random.NextDouble() - 0.5) * 40;
                    image[x, y] = (int)Math.Max(0, Math.Min(MaxADU, value));
                }
            }
            return image;
        }
    }

    public class ObservingConditions : AscomDriver
    {
        public const string SimulatorProgId = "Simulator.ObservingConditions";

        public ObservingConditions(string progId) : base(progId, SimulatorProgId)
        {
        }

        /// <summary>The Chooser: there is one simulated weather device, so it is the choice.</summary>
        public static string Choose(string observingConditionsId) => SimulatorProgId;

        public override string Description => "Simulated ASCOM weather device";

        /// <summary>
        /// Stored but never used by any reading. An ASCOM driver averages its readings over this
        /// period.
        /// </summary>
        public double AveragePeriod { get; set; }

        /// <summary>Hours since local midnight as an angle, so readings follow the day.</summary>
        private double DayAngle => DateTime.Now.TimeOfDay.TotalHours / 24 * 2 * Math.PI;

        private double Read(Func<double> reading)
        {
            CheckConnected();
            return Math.Round(reading(), 2);
        }

        public double Temperature => Read(() => 10 - 6 * Math.Cos(DayAngle - Math.PI / 6));
        public double Humidity => Read(() => 70 + 15 * Math.Cos(DayAngle - Math.PI / 6));

        public double DewPoint => Read(() =>
        {
            // Magnus formula
            var t = Temperature;
            var g = Math.Log(Humidity / 100) + 17.62 * t / (243.12 + t);
            return 243.12 * g / (17.62 - g);
        });

        public double Pressure => Read(() => 1013.25 + 3 * Math.Sin(DayAngle));
        public double CloudCover => Read(() => 30 + 25 * Math.Sin(2 * DayAngle));
        public double RainRate => Read(() => 0);
        public double SkyBrightness => Read(() => Math.Max(0, 50000 * -Math.Cos(DayAngle)));
        public double SkyQuality => Read(() => 21.0 - 6 * Math.Max(0, -Math.Cos(DayAngle)));
        public double SkyTemperature => Read(() => Temperature - 25 + 0.2 * CloudCover);
        public double StarFWHM => Read(() => 2.5 + 0.5 * Math.Sin(3 * DayAngle));
        public double WindDirection => Read(() => (200 + 40 * Math.Sin(DayAngle)) % 360);
        public double WindSpeed => Read(() => 3 + 2 * Math.Sin(4 * DayAngle));
        public double WindGust => Read(() => WindSpeed * 1.5);

        public void Refresh()
        {
            // Only checks the connection. In ASCOM, Refresh makes the driver query its hardware
            // for new readings at once.
            CheckConnected();
        }
    }
}
