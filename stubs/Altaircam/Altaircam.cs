// Stand-in for the Altair camera SDK's C# wrapper class (over the vendor's native library, not available here):
// one simulated colour camera (RGGB raw, 12-bit ADC, cooler) delivering synthetic frames of the set window (ROI, in sensor
// pixels) at the set binning in pull or push mode, either continuously (video mode) or one per software trigger, after the
// set exposure time.
using System;
using System.Runtime.InteropServices;
using System.Threading;

public class Altaircam : IDisposable
{
    [Flags]
    public enum eFLAG : ulong
    {
        FLAG_MONO = 1 << 0,
        FLAG_RAW16 = 1 << 1,
        FLAG_TEC = 1 << 2,
        FLAG_TEC_ONOFF = 1 << 3,
        FLAG_GETTEMPERATURE = 1 << 4,
        FLAG_TRIGGER_SOFTWARE = 1 << 5,
        FLAG_RAW8 = 1 << 6
    }

    public enum eEVENT : uint
    {
        EVENT_EXPOSURE = 1,
        EVENT_TEMPTINT = 2,
        EVENT_IMAGE = 4,
        EVENT_ERROR = 0x80,
        EVENT_DISCONNECTED = 0x81
    }

    public enum eOPTION : uint
    {
        /// <summary>1: frames are the raw sensor data (the only output this stand-in gives).</summary>
        OPTION_RAW,
        /// <summary>0: 8 bits per pixel, 1: the sensor's full depth in 16-bit words.</summary>
        OPTION_BITDEPTH,
        /// <summary>0: video (continuous frames), 1: one frame per software trigger.</summary>
        OPTION_TRIGGER,
        /// <summary>Cooler on (1) or off (0).</summary>
        OPTION_TEC,
        /// <summary>Cooler set point in 0.1 °C.</summary>
        OPTION_TECTARGET,
        /// <summary>Black level (offset) added to every pixel.</summary>
        OPTION_BLACKLEVEL,
        /// <summary>Binning: each frame pixel sums n x n sensor pixels.</summary>
        OPTION_BINNING
    }

    public struct Resolution
    {
        public uint width;
        public uint height;
    }

    public class ModelV2
    {
        public string name;
        public ulong flag;
        public float xpixsz;
        public float ypixsz;
        public Resolution[] res;
    }

    public struct DeviceV2
    {
        public string displayname;
        public string id;
        public ModelV2 model;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfoV2
    {
        public uint width;
        public uint height;
        public uint flag;
        public uint seq;
        public ulong timestamp;
    }

    public delegate void DelegateEventCallback(eEVENT nEvent);

    public delegate void DelegateDataCallbackV3(IntPtr pData, ref FrameInfoV2 info, bool bSnap);

    private const string SimulatedId = "altaircam-sim-0";
    private const int Width = 1920, Height = 1080, AdcBits = 12;
    private const double Ambient = 20.0;

    private static readonly ModelV2 SimulatedModel = new ModelV2
    {
        name = "Simulated colour camera",
        flag = (ulong)(eFLAG.FLAG_RAW16 | eFLAG.FLAG_RAW8 | eFLAG.FLAG_TEC | eFLAG.FLAG_TEC_ONOFF | eFLAG.FLAG_GETTEMPERATURE | eFLAG.FLAG_TRIGGER_SOFTWARE),
        xpixsz = 2.9f,
        ypixsz = 2.9f,
        res = new[] { new Resolution { width = Width, height = Height } }
    };

    private static int _openCount;
    private readonly object _sync = new object();
    private readonly int[] _options = new int[7];
    private uint _exposureMicroseconds = 100000;
    private ushort _gain = 100;
    private uint _roiX, _roiY, _roiWidth = Width, _roiHeight = Height;
    private DelegateEventCallback _callback;
    private DelegateDataCallbackV3 _dataCallback;
    private Thread _worker;
    private volatile bool _running;
    private bool _closed;
    private int _pendingTriggers;
    private ushort[] _lastFrame;
    private FrameInfoV2 _lastInfo;
    private uint _sequence;
    private double _temperature = Ambient;
    private DateTime _temperatureTime = DateTime.UtcNow;
    private readonly Random _random = new Random(1);

    private Altaircam()
    {
        _options[(int)eOPTION.OPTION_RAW] = 1;
        _options[(int)eOPTION.OPTION_BITDEPTH] = 0;
        _options[(int)eOPTION.OPTION_TECTARGET] = -100;
        _options[(int)eOPTION.OPTION_BLACKLEVEL] = 64;
        _options[(int)eOPTION.OPTION_BINNING] = 1;
    }

    public static DeviceV2[] EnumV2()
    {
        return new[] { new DeviceV2 { displayname = SimulatedModel.name, id = SimulatedId, model = SimulatedModel } };
    }

    /// <summary>Opens the camera with the given id (null or empty: the first one); null when there is no such camera or it is already open.</summary>
    public static Altaircam Open(string camId)
    {
        if (!string.IsNullOrEmpty(camId) && camId != SimulatedId)
        {
            return null;
        }
        return Interlocked.CompareExchange(ref _openCount, 1, 0) == 0 ? new Altaircam() : null;
    }

    public bool MonoMode => false;

    public bool get_Size(out int nWidth, out int nHeight)
    {
        nWidth = Width;
        nHeight = Height;
        return true;
    }

    /// <summary>FourCC of the Bayer pattern and the bits per pixel of the raw frames.</summary>
    public bool get_RawFormat(out uint nFourCC, out uint bitsperpixel)
    {
        nFourCC = 'R' | ('G' << 8) | ('G' << 16) | ((uint)'B' << 24);
        bitsperpixel = _options[(int)eOPTION.OPTION_BITDEPTH] == 1 ? (uint)AdcBits : 8u;
        return true;
    }

    public bool get_ExpTimeRange(out uint nMin, out uint nMax, out uint nDef)
    {
        nMin = 100;
        nMax = 3600u * 1000000u;
        nDef = 100000;
        return true;
    }

    public bool put_ExpoTime(uint Time)
    {
        get_ExpTimeRange(out var min, out var max, out _);
        if (Time < min || Time > max)
        {
            return false;
        }
        _exposureMicroseconds = Time;
        return true;
    }

    /// <summary>Analogue gain in percent (100 = 1x).</summary>
    public bool put_ExpoAGain(ushort AGain)
    {
        if (AGain < 100 || AGain > 5000)
        {
            return false;
        }
        _gain = AGain;
        return true;
    }

    public bool get_ExpoAGain(out ushort AGain)
    {
        AGain = _gain;
        return true;
    }

    /// <summary>Only manual exposure is simulated.</summary>
    public bool put_AutoExpoEnable(bool bAutoExposure) => !bAutoExposure;

    public bool put_Option(eOPTION iOption, int iValue)
    {
        var index = (int)iOption;
        if (index < 0 || index >= _options.Length)
        {
            return false;
        }
        if (iOption == eOPTION.OPTION_TEC)
        {
            UpdateTemperature();
        }
        lock (_sync)
        {
            _options[index] = iValue;
        }
        return true;
    }

    /// <summary>The window to read, in sensor pixels (even numbers).</summary>
    public bool put_Roi(uint xOffset, uint yOffset, uint xWidth, uint yHeight)
    {
        if (xWidth == 0 || yHeight == 0 || xOffset + xWidth > Width || yOffset + yHeight > Height || ((xOffset | yOffset | xWidth | yHeight) & 1) != 0)
        {
            return false;
        }
        lock (_sync)
        {
            _roiX = xOffset;
            _roiY = yOffset;
            _roiWidth = xWidth;
            _roiHeight = yHeight;
        }
        return true;
    }

    /// <summary>Sensor temperature in 0.1 °C.</summary>
    public bool get_Temperature(out short pTemperature)
    {
        pTemperature = (short)Math.Round(UpdateTemperature() * 10);
        return true;
    }

    /// <summary>Cooler set point in 0.1 °C.</summary>
    public bool put_Temperature(short nTemperature) => put_Option(eOPTION.OPTION_TECTARGET, nTemperature);

    public bool StartPullModeWithCallback(DelegateEventCallback edelegate) => Start(null, edelegate);

    /// <summary>Push mode: each frame is handed to funData (in the current bit depth) as soon as it is exposed.</summary>
    public bool StartPushModeV3(DelegateDataCallbackV3 funData, DelegateEventCallback funEvent) => funData != null && Start(funData, funEvent);

    private bool Start(DelegateDataCallbackV3 dataCallback, DelegateEventCallback eventCallback)
    {
        if (_running)
        {
            return false;
        }
        _dataCallback = dataCallback;
        _callback = eventCallback;
        _running = true;
        _worker = new Thread(Capture) { IsBackground = true, Name = "Altaircam simulator" };
        _worker.Start();
        return true;
    }

    /// <summary>In trigger mode: asks for nNumber frames (0 cancels the pending ones).</summary>
    public bool Trigger(ushort nNumber)
    {
        if (!_running || _options[(int)eOPTION.OPTION_TRIGGER] != 1)
        {
            return false;
        }
        lock (_sync)
        {
            _pendingTriggers = nNumber == 0 ? 0 : _pendingTriggers + nNumber;
            Monitor.PulseAll(_sync);
        }
        return true;
    }

    public bool PullImageV2(byte[] pImageData, int bits, out FrameInfoV2 pInfo)
    {
        var frame = TakeFrame(out pInfo);
        if (frame == null)
        {
            return false;
        }
        if (_options[(int)eOPTION.OPTION_BITDEPTH] == 1)
        {
            Buffer.BlockCopy(frame, 0, pImageData, 0, frame.Length * 2);
        }
        else
        {
            Buffer.BlockCopy(To8Bit(frame), 0, pImageData, 0, frame.Length);
        }
        return true;
    }

    public bool Stop()
    {
        lock (_sync)
        {
            _running = false;
            _pendingTriggers = 0;
            Monitor.PulseAll(_sync);
        }
        if (_worker != null && _worker != Thread.CurrentThread)
        {
            _worker.Join();
        }
        _worker = null;
        return true;
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }
        Stop();
        _callback = null;
        _dataCallback = null;
        _closed = true;
        Interlocked.Exchange(ref _openCount, 0);
    }

    public void Dispose() => Close();

    private ushort[] TakeFrame(out FrameInfoV2 info)
    {
        lock (_sync)
        {
            var frame = _lastFrame;
            _lastFrame = null;
            info = _lastInfo;
            return frame;
        }
    }

    private static byte[] To8Bit(ushort[] frame)
    {
        var bytes = new byte[frame.Length];
        for (var i = 0; i < frame.Length; i++)
        {
            bytes[i] = (byte)(frame[i] >> (AdcBits - 8));
        }
        return bytes;
    }

    /// <summary>Waits for the next frame request (a trigger, or none in video mode), exposes for the set time and reports the image.</summary>
    private void Capture()
    {
        while (_running)
        {
            lock (_sync)
            {
                while (_running && _options[(int)eOPTION.OPTION_TRIGGER] == 1 && _pendingTriggers == 0)
                {
                    Monitor.Wait(_sync, 100);
                }
                if (!_running)
                {
                    return;
                }
                if (_options[(int)eOPTION.OPTION_TRIGGER] == 1)
                {
                    _pendingTriggers--;
                }
            }

            var exposure = _exposureMicroseconds;
            var end = DateTime.UtcNow.AddTicks(exposure * 10L);
            while (_running && DateTime.UtcNow < end)
            {
                Thread.Sleep((int)Math.Max(1, Math.Min(50, (end - DateTime.UtcNow).TotalMilliseconds)));
            }
            if (!_running)
            {
                return;
            }

            var frame = SyntheticFrame(exposure / 1e6, out var info);
            if (_dataCallback != null)
            {
                Array output = _options[(int)eOPTION.OPTION_BITDEPTH] == 1 ? frame : To8Bit(frame);
                var handle = GCHandle.Alloc(output, GCHandleType.Pinned);
                try
                {
                    _dataCallback(handle.AddrOfPinnedObject(), ref info, false);
                }
                finally
                {
                    handle.Free();
                }
                continue;
            }
            lock (_sync)
            {
                _lastFrame = frame;
                _lastInfo = info;
            }
            _callback?.Invoke(eEVENT.EVENT_IMAGE);
        }
    }

    /// <summary>
    /// RGGB raw frame of the window at the binning: black level plus dark current plus a sky gradient and a few stars,
    /// growing with the exposure time, plus noise; a binned pixel takes the signal of the sensor pixel at its corner times n x n.
    /// </summary>
    private ushort[] SyntheticFrame(double seconds, out FrameInfoV2 info)
    {
        var max = (1 << AdcBits) - 1;
        var gain = _gain / 100.0;
        var darkRate = 1.0 * Math.Pow(2, (UpdateTemperature() - Ambient) / 6);
        int bin, left, top, width, height;
        lock (_sync)
        {
            bin = Math.Max(1, _options[(int)eOPTION.OPTION_BINNING]);
            left = (int)_roiX;
            top = (int)_roiY;
            width = (int)_roiWidth / bin;
            height = (int)_roiHeight / bin;
        }
        info = new FrameInfoV2 { width = (uint)width, height = (uint)height, seq = ++_sequence, timestamp = (ulong)DateTime.UtcNow.Ticks / 10 };
        var frame = new ushort[width * height];
        for (var fy = 0; fy < height; fy++)
        {
            for (var fx = 0; fx < width; fx++)
            {
                var x = left + fx * bin;
                var y = top + fy * bin;
                // colour response of the RGGB filter pixels to a bluish night sky
                var colour = (y & 1) == 0 ? ((x & 1) == 0 ? 0.6 : 1.0) : ((x & 1) == 0 ? 1.0 : 0.8);
                var rate = darkRate + colour * (40 + 30.0 * y / Height);
                var cell = (x / 32) * 7919 + (y / 32) * 104729;
                if (cell % 13 == 0 && x % 32 >= 15 && x % 32 <= 17 && y % 32 >= 15 && y % 32 <= 17)
                {
                    rate += colour * 3000.0 / (1 + Math.Abs(x % 32 - 16) + Math.Abs(y % 32 - 16));
                }
                var value = _options[(int)eOPTION.OPTION_BLACKLEVEL] + rate * seconds * gain * bin * bin + (_random.NextDouble() - 0.5) * 8;
                frame[fy * width + fx] = (ushort)Math.Max(0, Math.Min(max, value));
            }
        }
        return frame;
    }

    private double UpdateTemperature()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var target = _options[(int)eOPTION.OPTION_TEC] != 0 ? Math.Max(_options[(int)eOPTION.OPTION_TECTARGET] / 10.0, Ambient - 35) : Ambient;
            _temperature += (target - _temperature) * (1 - Math.Exp(-(now - _temperatureTime).TotalSeconds / 10));
            _temperatureTime = now;
            return _temperature;
        }
    }
}
