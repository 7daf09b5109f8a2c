/*
 * Wraps a native fingerprint scanner SDK. A static keyed collection enumerates attached scanners
 * and creates a RealScanReader for each device not already present, keyed by UID plus serial.
 * Building the collection registers a device-count callback, initialises the devices and runs the
 * enumeration once on a pool thread; later runs come from the SDK. Each reader registers capture,
 * preview and disconnect callbacks, and starts or aborts capture through its Capture property.
 * Each delivered 8-bit grayscale frame becomes a byte record of two marshalled headers followed by
 * the pixels, raised through OnDataAvailable or OnPreviewAvailable. Disposing a reader unregisters
 * its callbacks and exits its device; disposing the collection disposes each reader and exits all
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Entities;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using System.Text;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{

    /// <summary>
    /// Instances are created only by the RealScanReaders enumeration, because the constructor is
    /// private; each owns one native device handle and the delegates the SDK calls back through.
    /// </summary>
    public sealed class RealScanReader : IDisposable
    {
        #region --- constants ---
        private const byte FALSE = 0;
        private const byte TRUE = 1;
        /// <summary>
        /// Here it is compared only with the errorCode of a capture callback; it is public so
        /// subscribers can compare ImageStatus with it.
        /// </summary>
        public const int RS_SUCCESS = 0;
        #endregion

        #region --- enums ---
        /// <summary>
        /// The numbers are passed as int to RS_SetCaptureMode and come back in the capture
        /// callback, so each must keep the value the SDK expects; FromFingerPosition and
        /// ToFingerPosition map to and from these members.
        /// </summary>
        private enum RSCaptureMode
        {
            RS_CAPTURE_DISABLED = 0,
            /// <summary>
            /// Flat single finger capture (others can be detected but not captured) - Extended function
            /// </summary>
            RS_CAPTURE_FLAT_SINGLE_FINGER_EX = 18,
            RS_CAPTURE_FLAT_TWO_FINGERS = 0x03,
            /// <summary>
            /// Flat four fingers of left hand capture
            /// </summary>
            RS_CAPTURE_FLAT_LEFT_FOUR_FINGERS = 0x04,
            /// <summary>
            /// Flat four fingers of right hand capture
            /// </summary>
            RS_CAPTURE_FLAT_RIGHT_FOUR_FINGERS = 0x05,
            /// <summary>
            /// Flat finger capture between index ~ little finger (others can be detected but not captured) - Extended function
            /// </summary>
            RS_CAPTURE_FLAT_TWO_FINGERS_EX = 19,
            /// <summary>
            /// Single flat finger capture
            /// </summary>
            RS_CAPTURE_FLAT_SINGLE_FINGER = 0x02,
            RS_CAPTURE_FLAT_RIGHT_THUMB = 21,

            RS_CAPTURE_FLAT_LEFT_THUMB = 20,
            RS_CAPTURE_FLAT_LEFT_INDEX = 22,
            RS_CAPTURE_FLAT_LEFT_MIDDLE = 24,
            RS_CAPTURE_FLAT_LEFT_RING = 26,
            RS_CAPTURE_FLAT_LEFT_LITTLE = 28,
            RS_CAPTURE_FLAT_RIGHT_INDEX = 23,
            RS_CAPTURE_FLAT_RIGHT_MIDDLE = 25,
            RS_CAPTURE_FLAT_RIGHT_RING = 27,
            RS_CAPTURE_FLAT_RIGHT_LITTLE = 29,

        }
        #endregion

        #region --- static members ---
        /// <summary>
        /// Static initialisation builds this collection, whose constructor registers the count
        /// callback and starts device enumeration. The shared Dispatcher is therefore fixed to the
        /// thread that triggers that initialisation.
        /// </summary>
        private static readonly RealScanReaders readers = new RealScanReaders();
        /// <summary>
        /// Overwritten with the numeric serial of each device as it is enumerated, so it holds the
        /// last one parsed; GetISOData writes it into each record's device id whichever reader
        /// produced the frame.
        /// </summary>
        public static int DeviceSerialNumber = 0;
        #endregion

        /// <summary>
        /// Dispatcher of the thread on which RealScanReaders was first initialised; DInvoke runs
        /// work on it.
        /// </summary>
        private static Dispatcher Dispatcher { get { return RealScanReaders.Dispatcher; } }

        public static ObservableKeyedCollection<string, RealScanReader> Readers { get { return readers; } }

        #region --- delegates ---
        /// <summary>
        /// These signatures must match the native callbacks, and StdCall tells the marshaller how
        /// the SDK calls them. Any instance handed to the SDK is kept in a field so the garbage
        /// collector cannot reclaim it while native code still holds the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RSDeviceChangeCallback(
            int nDeviceMode,
            int nDeviceType,
            int nUID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RSDeviceCountCallbackEx(
        int numDetectedDevices);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RSDeviceDisconnectCallback(
        int deviceHandle);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RSPreviewImageDataCallback(
            int deviceHandle,
            int errorCode,
            IntPtr imageData,
            int imageWidth,
            int imageHeight,
            double timeStamp,
            byte isFinal);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RSResultCaptureCallback(
            int deviceHandle,
            int errorCode,
            IntPtr imageData,
            int imageWidth,
            int imageHeight,
            double timeStamp,
            byte isFinal,
            RSCaptureMode captureMode,
            int detectedObjects);
        #endregion

        #region --- nested classes ---
        /// <summary>
        /// Built in managed code from RSDeviceInfo, with each string held in a fixed 16-character
        /// slot when marshalled. Its string conversion, typeName then a space then serialNumber, is
        /// the key used throughout the collection: UID 3 and serial 12345 give "3 12345".
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RealScanDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string serialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string typeName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string firmwareRev;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string productName;

            public static implicit operator string(RealScanDeviceInfo info)
            {
                return info.typeName + " " + info.serialNumber;
            }
        }
        /// <summary>
        /// Layout must match the native device-info struct, and the fixed array sizes tell the
        /// marshaller how many bytes each field occupies; DeviceCountChanged reads deviceID,
        /// firmwareVersion and productName from it.
        /// </summary>
        public struct RSDeviceInfo
        {
            public int deviceType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] productName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] deviceID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] firmwareVersion;
            public int lastInputTime;
            public int lastScanTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public Int32[] reserved;
        }
        /// <summary>
        /// Describes one frame as MakeImageDataStructure fills it; afterwards only Buffer, Width
        /// and Height are read, to size and copy the pixels.
        /// </summary>
        private struct ImageData
        {
            public IntPtr Buffer;
            public int Width;
            public int Height;
            public double ResolutionX;
            public double ResolutionY;
            public double FrameTime;
            public int Pitch;
            public byte BitsPerPixel;
            public ImageFormat Format;
            public byte IsFinal;
        }
        /// <summary>
        /// Holds every reader, keyed by its device-info string, so two devices with the same UID
        /// and serial cannot both be held.
        /// </summary>
        internal class RealScanReaders : ObservableKeyedCollection<string, RealScanReader>, IDisposable
        {
            public static readonly Dispatcher Dispatcher = Dispatcher.CurrentDispatcher;
            private bool disposed;

            private RSDeviceCountCallbackEx OnDeviceCountChanged;

            /// <summary>
            /// The implicit conversion of RealScanDeviceInfo yields, for example, "3 12345". The
            /// duplicate check in DeviceCountChanged compares the same string, so the two must stay
            /// in step.
            /// </summary>
            protected override string GetKeyForItem(RealScanReader item)
            {
                // Should return the string only
                return item.deviceInfo;
            }

            private IEnumerable<string> Keys
            {
                get { return from device in this select (string)device.deviceInfo; }
            }

            /// <summary>
            /// Written by RS_GetDeviceInfoFromIndex on each enumeration pass and then used as the
            /// key's typeName.
            /// </summary>
            private int currentUID = -1;
            public volatile int currentDeviceHandle = -1;
          

            /// <summary>
            /// Runs for the initial count and again whenever the SDK reports a change. It adds
            /// readers that are not yet present and never removes any. Runs are serialised, since
            /// the first runs on a pool thread and later ones on the SDK's thread.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            private void DeviceCountChanged(int deviceCount)
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    RealScanDeviceInfo deviceInfo;
                    // currentDeviceHandle is overwritten on each pass; each reader keeps the handle
                    // it was created with.
                    RS_GetDeviceInfoFromIndex(i, ref currentDeviceHandle, ref currentUID);
                    if (currentDeviceHandle < 0)
                    {
                        // A negative handle ends the loop and reports the devices enumerated
                        // before it.
                        deviceCount = i;
                    }
                    else
                    {
                        deviceInfo = new RealScanDeviceInfo();
                        int nUID = 0;
                        RSDeviceInfo deviceData = new RSDeviceInfo();
                        // Fills deviceData for the handle that the index call just returned.
                        RS_GetDeviceInfoEx(currentDeviceHandle, ref deviceData, ref nUID);
                        // Only the first five of the 16 deviceID bytes form the serial.
                        // Int32.Parse then needs those five to be decimal digits; a
                        // FormatException here propagates out of the method, since it lies outside
                        // the try below.
                        deviceInfo.serialNumber = Encoding.UTF8.GetString(deviceData.deviceID, 0, 5);
                        DeviceSerialNumber = Int32.Parse(deviceInfo.serialNumber);
                        deviceInfo.typeName = Convert.ToString(currentUID);
                        // Firmware revision takes the first eight of its sixteen bytes.
                        deviceInfo.firmwareRev = Encoding.UTF8.GetString(deviceData.firmwareVersion, 0, 8);
                        // productName is null-terminated inside its 16 bytes, or fills them all.
                        int pos = Array.IndexOf(deviceData.productName, (byte)0);
                        // For bytes 'A','B',0,... IndexOf gives 2, so two bytes are decoded; with
                        // no zero it gives -1 and all 16 are decoded.
                        deviceInfo.productName = Encoding.UTF8.GetString(deviceData.productName, 0, pos < 0 ? deviceData.productName.Length : pos);


                        // Skips any device whose key is already held, so repeated count callbacks
                        // leave existing readers and their handles untouched; both sides of the
                        // comparison go through the implicit string conversions.
                        if (!(from d in this where d.ToString() == deviceInfo select d).Any())
                        {
                            try
                            {
                                // The reader registers its native callbacks in its own
                                // constructor, so the handle has callbacks attached before Add
                                // runs.
                                var device = new RealScanReader(currentDeviceHandle, deviceInfo);

                                // Add fails on a duplicate key; the exception is logged so one bad
                                // device does not abort enumeration.
                                this.Add(device);
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.Log("RealScanReader.DeviceCountChanged(): Unable to add device " + (string)deviceInfo + " - " + ex.Message, TraceEventType.Error, LogType.ErrorLog);
                            }
                        }
                    }
                }
                // Reports the count after any truncation by a negative handle, not the number of
                // readers held; these differ when devices were already present or failed to add.
                RaiseOnDeviceCountChangedEvent(deviceCount);
            }
            public RealScanReaders()
            {
                // The delegate is stored in a field so it stays alive while the SDK holds it, and
                // it is registered before RS_InitializeDevices so the handler is in place before
                // devices are initialised.
                OnDeviceCountChanged = DeviceCountChanged;
                RS_RegisterDeviceCountCallbackEx(OnDeviceCountChanged);

                int nDevice = 0;
                RS_InitializeDevices(ref nDevice);
                // Runs the first enumeration on a thread-pool thread with the count from
                // initialisation, so the constructor, and the static initialisation that calls it,
                // returns without waiting; Readers may still be empty right afterwards.
                OnDeviceCountChanged.BeginInvoke(nDevice, null, null);
            }
            /// <summary>
            /// The disposed flag makes repeat calls do nothing. Readers are disposed only on the
            /// explicit path, because during finalisation they may already have been finalised;
            /// RS_ExitAllDevices runs on both paths, and its exceptions are swallowed so a failing
            /// native call does not stop disposal.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        foreach (RealScanReader r in this)
                        {
                            r.Dispose();
                        }
                    }
                    // Release unmanaged resources, e.g. calling the native C++ 
                    // DLL function to clean up the fingerprint reader memory
                    
                    try
                    {
                        RS_ExitAllDevices();
                    }
                    catch (Exception)
                    {
                        
                    }
                    disposed = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// Catches everything so no exception escapes onto the finaliser thread.
            /// </summary>
            ~RealScanReaders()
            {
                try
                {
                    Dispose(false);
                }

                catch (Exception)
                {

                }
            }
        }
        #endregion

        #region DllImport Region
        /// <summary>
        /// Each declaration must match the export of the same native library, which is loaded by
        /// name on first call.
        /// </summary>
        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_GetDeviceCount();

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_InitializeDevices(ref int numOfDevice);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_InitSDK(Byte[] configFileName, int option, ref int numOfDevice);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_InitDevice(int deviceIndex, ref int deviceHandle);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_ExitDevice(int deviceHandle);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        public static extern int RS_ExitAllDevices();

        /// <summary>
        /// withModeLED is a C# bool, which default marshalling passes as a 4-byte value.
        /// </summary>
        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_SetCaptureMode(int deviceHandle, int captureMode, int captureOption, bool withModeLED);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_TakeForceCaptureImage(int deviceHandle);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_TakeCurrentImageData(int deviceHandle, int timeout, ref IntPtr imageData, ref int imageWidth, ref int imageHeight);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_RegisterDeviceChangeCallback(RSDeviceChangeCallback deviceChangeCallback);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_RegisterDeviceCountCallbackEx(RSDeviceCountCallbackEx deviceCountCallback);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_GetDeviceInfoEx(int deviceHandle, ref RSDeviceInfo deviceInfo, ref int nUID);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_GetDeviceInfoFromIndex(int index, ref int deviceHandle, ref int nUID);


        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_RegisterPreviewImageDataCallback(int deviceHandle, RSPreviewImageDataCallback previewImageDataCallback);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_RegisterResultCaptureCallback(int deviceHandle, RSResultCaptureCallback captureCallback);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_RegisterDeviceDisconnectCallback(RSDeviceDisconnectCallback disconnectCallback);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_StartCapture(int deviceHandle, bool autoCapture, int timeout);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_AbortCapture(int deviceHandle);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern bool RS_IsCapturing(int deviceHandle);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        private static extern int RS_SetDetactableFingers(int deviceHandle, int detactableFingers);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        public static extern int RS_GetQualityScore(IntPtr imageData, int imageWidth, int imageHeight, ref int nistQuality);

        [DllImport("RealScan_UID_SDK.dll", CharSet = CharSet.Ansi)]
        public static extern int RS_SegQuality(IntPtr imageData, int imageWidth, int imageHeight, int slapType, ref int nistQuality);
        #endregion

        #region --- private members ---
        private bool disposed;
        /// <summary>
        /// Native handle assigned at enumeration; ForceCapture and Cancel skip negative values.
        /// </summary>
        private int deviceHandle;
        /// <summary>
        /// Source of the reader's key; changing it after the reader is added would leave the
        /// collection's stored key stale.
        /// </summary>
        public RealScanDeviceInfo deviceInfo;
        /// <summary>
        /// These three fields keep the delegates handed to the SDK reachable for as long as this
        /// reader is.
        /// </summary>
        private RSResultCaptureCallback OnDataCaptured;
        private RSPreviewImageDataCallback OnPreview;
        private RSDeviceDisconnectCallback OnCommunicationBreak;
        private enum ImageFormat
        {
            IMG_FORMAT_GRAY,
            IMG_FORMAT_RGB24,
            IMG_FORMAT_RGB32,
            IMG_FORMAT_UNKNOWN,
        }

        #endregion

        /// <summary>
        /// Maps an integer finger position to the capture mode sent to the device: 1 to 5 are right
        /// thumb to little finger, 6 to 10 left thumb to little finger, 13 and 14 right and left
        /// four fingers, and 15 the extended two-finger mode. 0 and any other value, such as 11 or
        /// 12, give RS_CAPTURE_DISABLED.
        /// </summary>
        private static RSCaptureMode FromFingerPosition(int fp)
        {
            switch (fp)
            {
                case 13:
                    return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_FOUR_FINGERS;
                case 14:
                    return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_FOUR_FINGERS;
                case 15:
                    return RSCaptureMode.RS_CAPTURE_FLAT_TWO_FINGERS_EX;
                case 0: return RSCaptureMode.RS_CAPTURE_DISABLED;
                case 1: return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_THUMB;
                case 6: return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_THUMB;
                case 2: return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_INDEX;
                case 3: return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_MIDDLE;
                case 4: return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_RING;
                case 5: return RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_LITTLE;
                case 7: return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_INDEX;
                case 8: return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_MIDDLE;
                case 9: return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_RING;
                case 10: return RSCaptureMode.RS_CAPTURE_FLAT_LEFT_LITTLE;
            }
            return RSCaptureMode.RS_CAPTURE_DISABLED;
        }

        /// <summary>
        /// The inverse of FromFingerPosition for positions 0 to 10 and 13 to 15, so a round trip
        /// returns the input: 3 becomes RS_CAPTURE_FLAT_RIGHT_MIDDLE and then 3 again. Modes that
        /// FromFingerPosition never produces, such as RS_CAPTURE_FLAT_SINGLE_FINGER, map to 0.
        /// </summary>
        private static int ToFingerPosition(RSCaptureMode captureMode)
        {
            switch (captureMode)
            {
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_THUMB:
                    return 1;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_THUMB:
                    return 6;
                case RSCaptureMode.RS_CAPTURE_DISABLED:
                    return 0;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_FOUR_FINGERS:
                    return 14;
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_FOUR_FINGERS:
                    return 13;
                case RSCaptureMode.RS_CAPTURE_FLAT_TWO_FINGERS_EX:
                    return 15;
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_INDEX:
                    return 2;
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_MIDDLE:
                    return 3;
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_RING:
                    return 4;
                case RSCaptureMode.RS_CAPTURE_FLAT_RIGHT_LITTLE:
                    return 5;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_INDEX:
                    return 7;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_MIDDLE:
                    return 8;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_RING:
                    return 9;
                case RSCaptureMode.RS_CAPTURE_FLAT_LEFT_LITTLE:
                    return 10;
            }
            return 0;
        }
        /// <summary>
        /// Runs d synchronously on the collection's dispatcher at DataBind priority, blocking the
        /// caller until it completes.
        /// </summary>
        internal static void DInvoke(NoArgDelegate d)
        {
            Dispatcher.Invoke(d, DispatcherPriority.DataBind);
        }
        /// <summary>
        /// Capture and preview events pass a null sender; OnDisconnected is raised with no
        /// arguments from CommunicationBreak.
        /// </summary>
        public event DataPreviewEventHandler OnPreviewAvailable;
        public event SlapDataAvailableEventHandler OnDataAvailable;
        public event DisconnectedEventHandler OnDisconnected;
        /// <summary>
        /// Read only when Capture is set true, together with NoOfDetectableObjects, so both must be
        /// set before capture starts.
        /// </summary>
        public int FingerPosition { get; set; }

        public int RequestedFingerPosition { get; set; }
        public int NoOfDetectableObjects { get; set; }
        /// <summary>
        /// Setting true applies the mode for FingerPosition and the detectable count, then starts
        /// automatic capture; the settings go first so the started capture uses them. Setting false
        /// aborts capture on this handle without checking it. Results arrive later through the
        /// registered callbacks, not from this setter.
        /// </summary>
        public bool Capture
        {
            get
            {
                return true;
            }
            set
            {
                if (value)
                {
                    RS_SetCaptureMode(deviceHandle, (int)FromFingerPosition(FingerPosition), 0, true); //  RS_IMAGE_QUALITY_HIGH will reduce the speed of image data aquisition
                    RS_SetDetactableFingers(deviceHandle, NoOfDetectableObjects);
                    RS_StartCapture(deviceHandle, true, 300000);
                }
                else
                    RS_AbortCapture(deviceHandle);
            }
        }

        public void ForceCapture()
        {
            // Negative handles are ignored.
            if (deviceHandle >= 0)
            {
                RS_TakeForceCaptureImage(deviceHandle);
            }
        }

        /// <summary>
        /// Removes this reader by key before disposing it, so a later count callback that still
        /// sees the device finds no matching key and wraps it again.
        /// </summary>
        public void CloseDevice()
        {
            readers.Remove((string)this);
            Dispose();
            
        }

        public void Cancel()
        {
            if (deviceHandle >= 0)
            {
                RS_AbortCapture(deviceHandle);
            }

        }

        /// <summary>
        /// deviceInfo and deviceHandle are set before any registration, since the capture callbacks
        /// use the handle and CommunicationBreak uses the key built from deviceInfo.
        /// </summary>
        private RealScanReader(int handle, RealScanDeviceInfo info)
        {
            deviceInfo = info;
            deviceHandle = handle;
            OnDataCaptured = DataCaptured;
            RS_RegisterResultCaptureCallback(deviceHandle, OnDataCaptured);
            OnPreview = Preview;
            RS_RegisterPreviewImageDataCallback(deviceHandle, OnPreview);
            OnCommunicationBreak = CommunicationBreak;
            RS_RegisterDeviceDisconnectCallback(OnCommunicationBreak);
        }
        /// <summary>
        /// Exits all devices, not only this one, then removes this reader by key, notifies
        /// OnDisconnected subscribers and disposes; Dispose still calls RS_ExitDevice for this
        /// handle afterwards.
        /// </summary>
        public void CommunicationBreak(int deviceHandle)
        {
            RS_ExitAllDevices();
            readers.Remove((string)this);
            if (OnDisconnected != null)
                OnDisconnected();
            Dispose();
        }
        /// <summary>
        /// Does nothing unless OnDataAvailable has subscribers, so with none the native buffer is
        /// neither copied nor scored.
        /// </summary>
        private void DataCaptured(int deviceHandle, int errorCode, IntPtr imageDataBuffer, int imageWidth, int imageHeight, double timeStamp, byte isFinal, RSCaptureMode captureMode, int detectedObjects)
        {
            int fingerPosition = ToFingerPosition(captureMode);

            if (OnDataAvailable != null)
            {
                if (errorCode == RS_SUCCESS)
                {
                    ImageData data = MakeImageDataStructure(imageDataBuffer, imageWidth, imageHeight, timeStamp, isFinal);
                    // Pixels are 8-bit with pitch equal to width, so the size is rows times the
                    // absolute width: 750 rows of 800 give 600,000 bytes. They are copied into a
                    // managed array so the event data does not refer to the SDK's buffer after the
                    // callback.
                    int arraySize = data.Height * System.Math.Abs(data.Width);
                    byte[] imageData = new byte[arraySize];
                    Marshal.Copy(data.Buffer, imageData, 0, arraySize);

                    // Starts at -1; if the call leaves it unchanged, the header's quality byte
                    // becomes 255, since (byte)-1 is 255. The capture mode is passed as the slap
                    // type.
                    int nistQuality = -1;
                    RS_SegQuality(imageDataBuffer, imageWidth, imageHeight, (int)captureMode, ref nistQuality);

                    byte[] biometricData = GetISOData(imageData, fingerPosition, data, nistQuality);
                    SlapDataAvailableEventArgs args = new SlapDataAvailableEventArgs(biometricData);
                    args.DetectedObjects = detectedObjects;
                    args.FingerPosition = fingerPosition;
                    args.ImageStatus = errorCode;
                    OnDataAvailable(null, args);
                }
                else
                {
                    // On failure subscribers get args with null data and FingerPosition,
                    // ImageStatus and DetectedObjects left at 0, so a null GetBiometricData result
                    // marks the failure.
                    SlapDataAvailableEventArgs args = new SlapDataAvailableEventArgs(null);
                    OnDataAvailable(null, args);
                }
            }
        }
        /// <summary>
        /// Lays out the record as the marshalled FirRecordHeader, then FirImageRecordHeader, then
        /// the raw pixels. Both headers are filled field by field, turned into bytes through
        /// unmanaged memory, and joined with BlockCopy. Resolutions are fixed at 500 and pixel
        /// depth at 8, matching MakeImageDataStructure.
        /// </summary>
        private byte[] GetISOData(byte[] imageData, int fingerPosition, ImageData data, int qualityscore)
        {
            int firSize = Marshal.SizeOf(typeof(FirRecordHeader));
            int firImageSize = Marshal.SizeOf(typeof(FirImageRecordHeader));

            FirRecordHeader fir = new FirRecordHeader();
            // Uses the static serial from the last enumeration, cast to short; a five-digit value
            // above 32767 wraps, so 40000 becomes -25536.
            fir.CaptureDeviceId = (ShortBigEndian)(short)DeviceSerialNumber;
            fir.FormatId = "FIR";
            fir.FormatVersion = "010";
            fir.ImageAcquisitionLevel = new ShortBigEndian(31);
            fir.ImageCompressionAlgo = Compression.Uncompressed_No_bit_packing;
            fir.ImageResolutionX = new ShortBigEndian(500);
            fir.ImageResolutionY = new ShortBigEndian(500);
            fir.NumberOfFingers = 1;
            fir.PixelDepth = 8;
            // Total length of all three parts: with header sizes H1 and H2 and a 600,000-byte
            // image, this is H1 + H2 + 600,000, while ImageRecordLength below leaves out H1.
            fir.RecordLength = new IntBigEndian(firSize + firImageSize + imageData.Length);
            fir.RecordLengthHigh = (ShortBigEndian)0;
            fir.ScaleUnits = 1;
            fir.ScanResolutionX = new ShortBigEndian(500);
            fir.ScanResolutionY = new ShortBigEndian(500);

            FirImageRecordHeader firImage = new FirImageRecordHeader();
            firImage.CountOfViews = 1;
            // Convert.ToByte throws for values outside 0 to 255; the values ToFingerPosition
            // returns, 0 to 15, all fit.
            firImage.FingerPosition = Convert.ToByte(fingerPosition);
            firImage.Height = new ShortBigEndian((short)data.Height);
            firImage.ImageRecordLength = new IntBigEndian(firImageSize + imageData.Length);
            firImage.ImpressionType = 0;
            firImage.Quality = (byte)qualityscore;
            firImage.ViewNumber = 1;
            firImage.Width = new ShortBigEndian((short)data.Width);

            byte[] firData = new byte[firSize];
            byte[] firImageData = new byte[firImageSize];

            // Each header goes into freshly allocated unmanaged memory and is copied out into a
            // managed array; both blocks are freed once the record is assembled.
            IntPtr fp = Marshal.AllocHGlobal(firSize);
            Marshal.StructureToPtr(fir, fp, true);
            Marshal.Copy(fp, firData, 0, firSize);

            IntPtr fip = Marshal.AllocHGlobal(firImageSize);
            Marshal.StructureToPtr(firImage, fip, true);
            Marshal.Copy(fip, firImageData, 0, firImageSize);


            byte[] res = new byte[firSize + firImageSize + imageData.Length];

            System.Buffer.BlockCopy(firData, 0, res, 0, firData.Length);
            System.Buffer.BlockCopy(firImageData, 0, res, firData.Length, firImageData.Length);
            System.Buffer.BlockCopy(imageData, 0, res, firData.Length + firImageData.Length, imageData.Length);
            Marshal.FreeHGlobal(fp);
            Marshal.FreeHGlobal(fip);
            return res;
        }
        /// <summary>
        /// Same conversion as DataCaptured but with no quality call: finger position and quality
        /// are 0, and the args carry only the data. It runs only when OnPreviewAvailable has
        /// subscribers.
        /// </summary>
        private void Preview(int deviceHandle, int errorCode, IntPtr imageDataBuffer, int imageWidth, int imageHeight, double timeStamp, byte isFinal)
        {
            if (OnPreviewAvailable != null)
            {
                ImageData data = MakeImageDataStructure(imageDataBuffer, imageWidth, imageHeight, timeStamp, isFinal);
                int arraySize = data.Height * System.Math.Abs(data.Width);
                byte[] imageData = new byte[arraySize];
                Marshal.Copy(data.Buffer, imageData, 0, arraySize);
                byte[] biometricData = GetISOData(imageData, 0, data, 0);
                SlapDataAvailableEventArgs args = new SlapDataAvailableEventArgs(biometricData);
                OnPreviewAvailable(null, args);
            }
        }

        /// <summary>
        /// Fills fixed values for everything the callbacks do not supply: 500 resolution, pitch
        /// equal to width, 8 bits per pixel and grayscale.
        /// </summary>
        private ImageData MakeImageDataStructure(IntPtr imageBuffer, int imageWidth, int imageHeight, double frameTime, byte isFinal)
        {
            ImageData retVal = new ImageData();

            retVal.Buffer = imageBuffer;
            retVal.Width = imageWidth;
            retVal.Height = imageHeight;
            retVal.ResolutionX = 500.0;
            retVal.ResolutionY = 500.0;
            retVal.FrameTime = frameTime;
            retVal.Pitch = imageWidth;
            retVal.BitsPerPixel = 8;
            retVal.Format = ImageFormat.IMG_FORMAT_GRAY;
            retVal.IsFinal = isFinal;
            return retVal;
        }

        /// <summary>
        /// Returns the key string, such as "3 12345", which the duplicate check in
        /// DeviceCountChanged compares.
        /// </summary>
        public override string ToString()
        {
            return deviceInfo;
        }

        /// <summary>
        /// Lets a reader be used wherever a key is needed, as in readers.Remove((string)this).
        /// </summary>
        public static implicit operator string(RealScanReader r)
        {
            return r.deviceInfo;
        }

        /// <summary>
        /// Clears the callback registrations first so the SDK stops calling into this reader, then
        /// exits its device.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                try
                {
                    RS_RegisterDeviceDisconnectCallback(null);
                    RS_RegisterResultCaptureCallback(deviceHandle, null);
                    RS_RegisterPreviewImageDataCallback(deviceHandle, null);
                    // Retries RS_ExitDevice only while it throws, sleeping 10 ms before each try,
                    // for at most 500 tries or about five seconds; the first call that returns
                    // ends the loop, whatever status it gives.
                    for (int i = 0; i < 500; i++)
                    {
                        System.Threading.Thread.Sleep(10);
                        try
                        {
                            RS_ExitDevice(deviceHandle);
                            break;
                        }
                        catch (Exception)
                        {

                        }
                    }

                }
                catch (Exception)
                {

                }

                // Set even if every attempt failed, so later calls, including the finaliser's, do
                // nothing.
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs the same unregister-and-exit sequence when Dispose was never called, catching
        /// everything so nothing escapes the finaliser thread.
        /// </summary>
        ~RealScanReader()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Carries one frame's record and details to subscribers. GetBiometricData returns the stored
    /// array itself, so changes made by one subscriber are seen by later ones.
    /// </summary>
    public class SlapDataAvailableEventArgs : EventArgs
    {
        private byte[] m_BiometricData;
        public int FingerPosition { get; set; }
        public int ImageStatus { get; set; }
        public int DetectedObjects { get; set; }
        public SlapDataAvailableEventArgs(byte[] biometricData)
        {
            m_BiometricData = biometricData;
        }
        public byte[] GetBiometricData()
        {
            return m_BiometricData;
        }
    }
    /// <summary>
    /// Handler type for OnPreviewAvailable; it shares its argument class with capture results.
    /// </summary>
    public delegate void DataPreviewEventHandler(object sender, SlapDataAvailableEventArgs e);

}
