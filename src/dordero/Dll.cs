/*
 * Wraps a Bluetooth LE acquisition device behind a static, integer-status API for one open device
 * at a time. A scanner list reports discovered devices through UpdateEvent, which fills an
 * id-to-name dictionary; nb2Open connects by id and remembers it in nb2Id, which every per-device
 * call checks. Request and reply calls reset one of ten ManualResetEvent slots in eventBLE, send a
 * request through ble, and wait until UpdateEvent stores the reply and sets that slot. Streamed
 * samples and events go into concurrent queues from the same callback, and nb2GetData and
 * nb2GetEvent drain them. nb2ApiInit or nb2ApiInitExt must run first, because they create the slot
 * events and the scanner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;

namespace dordero
{
    /// <summary>
    /// All members are static, so the whole API shares one connection, one set of settings and one
    /// pair of data queues; a second device cannot be open at the same time.
    /// </summary>
    public class Dll
    {
        #region Const
        /// <summary>
        /// Limits, index ranges and conversion factors shared by the validation, conversion and
        /// flash code below.
        /// </summary>
        public abstract class Const
        {
            /// <summary>
            /// Sizes the per-channel calibration gain arrays; it matches the channel count nb2Open
            /// sets for the non-initial model, while the initial model uses the first 16 entries.
            /// </summary>
            public const int ChannelsCountMax = 21;
            public const int ModesCount = 2;
            public const int DataRatesCount = 4;
            public const int InputRangesCount = 2;
            public const int EventsCount = 5;
            public const int ActivityThreshold = 2;
            /// <summary>
            /// Cap on queued ints, not samples: UpdateEvent drops a whole incoming data packet when
            /// the queue already holds more than this many values.
            /// </summary>
            public const int DataBufferCount = 64000;
            /// <summary>
            /// Cap on queued events; when exceeded, UpdateEvent discards the whole incoming event
            /// packet.
            /// </summary>
            public const int EventBufferCount = 1000;
            /// <summary>
            /// Every raw channel value from a data packet, and each initial-model impedance
            /// reading, is multiplied by this factor before any calibration step.
            /// </summary>
            public const double AdcGain = 1.3537906137184115;
            /// <summary>
            /// Multiplies each raw accelerometer axis from a device event into the float
            /// acceleration stored in t_nb2Event.
            /// </summary>
            public const double AccResolution = 61.036087586785685e-3;
            public const Byte ModeAcquisition = 0;
            public const Byte ModeImpedance = 1;
            /// <summary>
            /// Data rate codes index GetProperty's rate table in order, so 0 gives 125 Hz and 3
            /// gives 1000 Hz; ApplyDataSettings rejects codes at or above DataRatesCount.
            /// </summary>
            public const Byte DataRate125Hz = 0;
            public const Byte DataRate250Hz = 1;
            public const Byte DataRate500Hz = 2;
            public const Byte DataRate1000Hz = 3;
            /// <summary>
            /// GetProperty turns the range code into a divisor of 4 &gt;&gt; code: code 0 gives 4,
            /// so a 1.2 V reference yields a 0.3 V range, and code 1 gives 2 and 0.6 V.
            /// </summary>
            public const Byte InputRange150mV = 0;
            public const Byte InputRange300mV = 1;
            public const Byte Boost = 0;
            public const Byte Dithering = 2;
            /// <summary>
            /// The protected-data area spans 20 of these pages, 56 * 20 = 1120 bytes, which bounds
            /// nb2GetProtData and nb2SetProtData.
            /// </summary>
            public const int DevPageSize = 56;
            /// <summary>
            /// Both the user-memory limit and the flash transfer chunk size; a chunk covers 168 /
            /// 56 = 3 pages, which is why ReadDevFlash and WriteDevFlash advance the page number by
            /// 3 per chunk.
            /// </summary>
            public const int UserAreaSize = 168;
            /// <summary>
            /// Highest logging level nb2StartLogging accepts.
            /// </summary>
            public const int VerboseLevels = 2;
        }
        #endregion

        #region Result
        /// <summary>
        /// Status codes returned by the API: zero is success and the failures are negative.
        /// nb2GetData and nb2GetEvent instead return a positive byte count when they copy
        /// something.
        /// </summary>
        public abstract class Result
        {
            public const int ErrOk = 0;
            public const int ErrId = -1;
            public const int ErrFail = -2;
            public const int ErrParam = -3;
            /// <summary>
            /// Returned by Open when the connection reports that a service or characteristic was
            /// not obtained.
            /// </summary>
            public const int ErrObtained = -4;
            public const int ErrSupport = -5;
            /// <summary>
            /// Returned by nb2RecordStart when the follow-up status query reports RecordingErrors
            /// equal to RecordExists.
            /// </summary>
            public const int ErrRecordExists = -6;
        }
        #endregion

        /// <summary>
        /// The current connection. Open creates it and Close and Clear drop it, so most calls
        /// return ErrFail when it is null.
        /// </summary>
        static elririo.BluetoothLE ble;
        /// <summary>
        /// Scanner whose DevInfo events feed the devices dictionary; it exists between ApiInit and
        /// ApiDone.
        /// </summary>
        static elririo.BluetoothLEList bleList;
        /// <summary>
        /// Gates calibration of samples and impedances; it takes effect only when ble.Calibrated is
        /// also true.
        /// </summary>
        static bool CalibrationDataEnable = false;
        /// <summary>
        /// The protection record and up to 20 module entries, filled and verified by LoadProtData
        /// and checked by nb2ModuleAllowed; ShieldModulesInit resets them.
        /// </summary>
        static t_shieldRec shieldRec;
        static t_shieldModule[] shieldModules;
        /// <summary>
        /// ChannelsCount here sets the sample frame layout nb2GetData uses, so it must match the
        /// device's packet layout; nb2Open sets it.
        /// </summary>
        public static t_nb2Possibility Possibility = new t_nb2Possibility();
        /// <summary>
        /// Flat stream of ints with ChannelsCount channel values plus one trailing value per
        /// sample, that is ChannelsCount + 1 ints per sample. UpdateEvent adds to it, nb2GetData
        /// removes from it, and Start clears it.
        /// </summary>
        private static ConcurrentQueue<int> data = new ConcurrentQueue<int>();
        private static ConcurrentQueue<t_nb2Event> events = new ConcurrentQueue<t_nb2Event>();
        /// <summary>
        /// Maps the scanner's id to a "Name-Model-Address" string. The string also identifies the
        /// device again after rescans and is split on '-' by the serial and model getters.
        /// </summary>
        private static Dictionary<int, string> devices = new Dictionary<int, string>();
        public static Boolean DeviceOpened = false;
        /// <summary>
        /// True between Start and Stop; UpdateEvent queues samples only while it is set, and
        /// TryToConnect reconnects only while it is set.
        /// </summary>
        static bool AcquisitionStarted = false;
        /// <summary>
        /// Set by nb2Close and cleared by Open, so the Disconnected handler can tell a requested
        /// close from a dropped link.
        /// </summary>
        static bool ClosedByUser = false;
        /// <summary>
        /// Set by the Disconnected handler and consumed by TryToConnect when the lost device shows
        /// up in a scan again.
        /// </summary>
        static bool ReconnectionRequired = false;
        /// <summary>
        /// Name of the device last opened successfully; empty after a failed open or nb2Close. It
        /// is used to find the device's id again, because ids come from the scanner.
        /// </summary>
        static string LastDevName = String.Empty;
        /// <summary>
        /// Settings for the initial model and the single stored copy of mode, reference, adjustment
        /// and event settings. Start copies these into acquisitionSettings21 for the other model.
        /// </summary>
        static AcquisitionSettings acquisitionSettings = new AcquisitionSettings(0, 0, 1, 0, ushort.MaxValue, 0, 2, 25, 30, 0, 2);
        /// <summary>
        /// Settings sent to the non-initial model. It holds the full 32-bit channel mask, which the
        /// 16-bit field in acquisitionSettings cannot hold.
        /// </summary>
        static AcquisitionSettings21 acquisitionSettings21 = new AcquisitionSettings21(0, 0, 1, 0, 0x1FFFFF, 0, 2, 0, 2);
        /// <summary>
        /// One reply slot per reply type, as UpdateEvent assigns them: 0 Open, 1 battery, 2
        /// acquisition status, 3 record info, 4 impedance, 5 production, 6 calibration, 7 usage
        /// stats, 8 memory, 9 generic result. Slot 9 serves many commands, so requests on the same
        /// slot must not overlap.
        /// </summary>
        static EventBLE[] eventBLE = new EventBLE[10];
        /// <summary>
        /// Decoded calibration kept on the host. ApplyCalibration fills it and nb2GetCalibration
        /// returns it; the offsets in it are subtracted from live samples.
        /// </summary>
        static t_nb2Calibration nb2Calibration = new t_nb2Calibration();
        /// <summary>
        /// Last raw calibration received from a non-initial-model device. nb2SetProduction writes
        /// it back to flash page 1 after a factory reset.
        /// </summary>
        static CalibrationDev21 calibDev21 = new CalibrationDev21();
        /// <summary>
        /// Last production record received. The Production handler refreshes it, and
        /// nb2SetCalibration writes it back after its factory reset.
        /// </summary>
        static Production prodDev21 = new Production();
        /// <summary>
        /// Per-channel multipliers applied after offset removal; ResetCalibration sets them to 1 so
        /// uncalibrated values pass through unchanged.
        /// </summary>
        static double[] CalibGain150mV = new double[Const.ChannelsCountMax];
        static double[] CalibGain300mV = new double[Const.ChannelsCountMax];
        static double[] CalibGainImp = new double[Const.ChannelsCountMax];
        /// <summary>
        /// Id of the open device, or -1 when none is open; each per-device call returns ErrId
        /// unless its Id equals this.
        /// </summary>
        static int nb2Id = -1;
        /// <summary>
        /// Scan and pause timers used only in automatic scanning mode; InitScan creates them and
        /// ApiDone disposes them.
        /// </summary>
        static System.Timers.Timer scanTimer = null;
        static System.Timers.Timer pauseTimer = null;
        static bool ManualScanning = false;
        /// <summary>
        /// Open waits OpenTimeoutS + 1 seconds for the connection reply, so the default of 9 gives
        /// a 10-second wait.
        /// </summary>
        public static uint OpenTimeoutS = 9;
        static uint RecordExists = 8;
        /// <summary>
        /// Set when the last Open gave up because no reply came before the timeout, rather than
        /// because of an error reply.
        /// </summary>
        public static bool OpenTimeOut = false;

        public static int nb2GetVersion(int Id, ref t_nb2Version Version)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Version.Dll = ((ulong)version.Major << 48) | ((ulong)version.Minor << 32) | ((ulong)version.Build << 16) | (ulong)version.Revision;
            if (ble != null)
                Version.Firmware = ble.GetVersion();
            else
                Version.Firmware = 0;
            nb2log.Log.Put("nb2GetVersion, " + version.ToString());
            return Result.ErrOk;
        }

        /// <summary>
        /// Together with nb2GetId, lets a caller walk the discovered devices by position.
        /// </summary>
        public static uint nb2GetCount()
        {
            uint dev_count = (uint)devices.Count;
            nb2log.Log.Put("nb2GetCount = {0}", dev_count);
            return dev_count;
        }

        /// <summary>
        /// Index is a position in the dictionary's current key order, so an index is meaningful
        /// only until the list changes through scanning, nb2Close or nb2ClearDeviceList.
        /// </summary>
        public static int nb2GetId(uint Index)
        {
            if (Index >= devices.Count)
                return Result.ErrParam;
            int key = devices.Keys.ElementAt((int)Index);
            nb2log.Log.Put("nb2GetId, id = {0}", key);
            return key;
        }

        /// <summary>
        /// Serial number is the third non-empty piece of the stored name string split on '-'. For
        /// "N-x-1234-5" it is 1234; fewer than three pieces, or a non-numeric piece, give ErrFail.
        /// </summary>
        public static int nb2GetSerialNumber(int Id)
        {
            int sn = Result.ErrFail;
            if (!devices.ContainsKey(Id))
                return Result.ErrId;
            String dev;
            devices.TryGetValue(Id, out dev);
            String[] dev_properties = dev.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (dev_properties.Length > 2) {
                // TryParse sets sn to 0 on failure, so the failure code has to be restored
                // explicitly.
                if (!int.TryParse(dev_properties[2], out sn))
                    sn = Result.ErrFail;
            }
            nb2log.Log.Put("nb2GetSerialNumber, num = {0}", sn);
            return sn;
        }

        /// <summary>
        /// Model is the fourth non-empty dash-separated piece, so "N-x-1234-5" gives 5; fewer than
        /// four pieces or a non-numeric piece give ErrFail.
        /// </summary>
        public static int nb2GetModel(int Id)
        {
            int model = Result.ErrFail;
            if (!devices.ContainsKey(Id))
                return Result.ErrId;
            String dev;
            devices.TryGetValue(Id, out dev);
            String[] dev_properties = dev.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (dev_properties.Length > 3) {
                if (!int.TryParse(dev_properties[3], out model))
                    model = Result.ErrFail;
            }
            nb2log.Log.Put("nb2GetModel, num = {0}", model);
            return model;
        }

        /// <summary>
        /// Accepts 1 to 100 seconds; the new value applies to the next Open.
        /// </summary>
        public static int nb2SetOpenTimeout(uint Timeout)
        {
            if ((Timeout < 1) || (Timeout > 100))
            {
                nb2log.Log.Put("nb2SetOpenTimeout parameter error");
                return Result.ErrParam;
            }
            OpenTimeoutS = Timeout;
            nb2log.Log.Put("nb2SetOpenTimeout ok, OpenTimeout = {0} s", OpenTimeoutS);
            return Result.ErrOk;
        }

        /// <summary>
        /// Only one device may be open, so a second call fails until nb2Close runs.
        /// </summary>
        public static int nb2Open(int Id)
        {
            nb2log.Log.Put("nb2Open, id = {0}, DeviceOpened = {1}", Id, DeviceOpened);
            if (DeviceOpened == true)
                return Result.ErrFail;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The Stopwatch only times the connection for the log; Open itself does the waiting.
            int res = Open(Id);
            sw.Stop();
            nb2log.Log.Put("nb2Open, time = {0} ms", sw.ElapsedMilliseconds);
            // Channel count and nb2Id are set only after a successful connection. LoadProtData
            // then reads protection data over that connection.
            if (res == Result.ErrOk) {
                if (ble.IsInitialModel())
                    Possibility.ChannelsCount = 16;
                else
                    Possibility.ChannelsCount = 21;
                nb2Id = Id;
                LoadProtData();
            }
            return res;
        }

        /// <summary>
        /// Marks the close as requested so the Disconnected handler will not schedule a
        /// reconnection. In automatic mode it also empties and rescans the device list.
        /// </summary>
        public static int nb2Close(int Id)
        {
            nb2log.Log.Put("nb2Close, id = {0}, DeviceOpened = {1}", Id, DeviceOpened);
            if (DeviceOpened == false)
                return Result.ErrFail;
            // Must be set before Close, because closing can raise Disconnected, and the handler
            // reads this flag to decide about reconnection.
            ClosedByUser = true;
            LastDevName = String.Empty;
            Close(Id);
            if (!ManualScanning) {
                devices.Clear();
                StartScan();
            }
            DeviceOpened = false;
            nb2Id = -1;
            return Result.ErrOk;
        }

        /// <summary>
        /// Reports the connection's data counters while acquiring and a zeroed status otherwise.
        /// </summary>
        public static int nb2GetDataStatus(int Id, ref t_nb2DataStatus DataStatus)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (AcquisitionStarted)
                DataStatus = ble.DataStatus;
            else
                DataStatus = new t_nb2DataStatus();
            return Result.ErrOk;
        }

        /// <summary>
        /// Not supported on the initial model. The reply arrives in slot 2.
        /// </summary>
        public static int nb2GetAcquisitionStatus(int Id, ref t_nb2AcquisitionStatus AcquisitionStatus)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            // The slot is reset before the request so an earlier Set cannot satisfy this wait;
            // WaitEvent then allows one second and requires an Ok result.
            eventBLE[2].ev.Reset();
            ble.GetAcquisitionStatus();
            if (WaitEvent(ref eventBLE[2]) == true) {
                AcquisitionStatus = (t_nb2AcquisitionStatus)eventBLE[2].obj;
                nb2log.Log.Put("nb2GetAcquisitionStatus ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetAcquisitionStatus fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Battery is zeroed first so the caller gets defined values even on an error return.
        /// </summary>
        public static int nb2GetBattery(int Id, ref t_nb2BatteryProperties Battery)
        {
            Battery = new t_nb2BatteryProperties();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            eventBLE[1].ev.Reset();
            ble.GetBattery();
            if (WaitEvent(ref eventBLE[1]) == true) {
                Battery = (t_nb2BatteryProperties)eventBLE[1].obj;
                nb2log.Log.Put("nb2GetBattery ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetBattery fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Uses the shared result slot 9, whose reply object this method casts to battery
        /// information.
        /// </summary>
        public static int nb2GetBatteryInformation(int Id, ref t_nb2BatteryInformation BatteryInformation)
        {
            BatteryInformation = new t_nb2BatteryInformation();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.GetBatteryInfo();
            if (WaitEvent(ref eventBLE[9]) == true) {
                BatteryInformation = (t_nb2BatteryInformation)eventBLE[9].obj;
                nb2log.Log.Put("nb2GetBatteryInformation ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetBatteryInformation fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Works only in impedance mode. The caller's buffer must hold one 4-byte int per channel
        /// value the device returns, and entries of -1 are copied through unchanged.
        /// </summary>
        public unsafe static int nb2GetImpedance(int Id, byte* Impedance)
        {
            if(Id != nb2Id)
                return Result.ErrId;
            if (acquisitionSettings.Mode != Const.ModeImpedance)
                return Result.ErrFail;
            if (ble == null)
                return Result.ErrFail;
            eventBLE[4].ev.Reset();
            ble.GetImpedance();
            if (WaitEvent(ref eventBLE[4]) == true) {
                float vRef = 1.2f; // Вольт
                // With a 1.2 V reference, one step of a 24-bit converter is 1.2 / 16777215, about
                // 7.15e-8 V.
                float LSB = vRef / (float)((1 << 24) - 1); // Значимость разряда 24-битного АЦП
                int[] Z = (int[])eventBLE[4].obj;
                for (var i = 0; i < Z.Length; i++)
                {
                    if (Z[i] != -1)
                    {
                        if (ble.IsInitialModel()) // Расчет сопротивления в диапазоне "по умолчанию"
                        {
                            // Worked example for a raw 1000: q = 1000 * 1.35379 * 7.15e-8, about
                            // 9.68e-5. Divided by 4.7e-6 that is about 20.6, which rounds to 21,
                            // and |21 - 24000 - 100| gives 24079.
                            double q = Z[i] * Const.AdcGain * LSB;
                            Z[i] = (int)Math.Abs(Math.Round(q / 4.7e-6, MidpointRounding.AwayFromZero) - (24000) - 100);
                        }
                        if (CalibrationDataEnable && ble.Calibrated) // Учет калибровки при использовании
                        {
                            // Scales by the reference impedance divided by the channel's measured
                            // calibration impedance, computed in ApplyCalibration; the gain is 1
                            // where no calibration value exists.
                            Z[i] = (int)Math.Round(Z[i] * CalibGainImp[i], MidpointRounding.AwayFromZero);
                        }
                    }
                }
                // Copies Z.Length ints, so the caller's buffer must be Z.Length * 4 bytes.
                Marshal.Copy(Z, 0, (IntPtr)Impedance, Z.Length);
                nb2log.Log.Put("nb2GetImpedance ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetImpedance fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Sends the same production request as nb2GetProduction but returns only model, serial
        /// number and production date. The Production handler also refreshes prodDev21 as a side
        /// effect.
        /// </summary>
        public static int nb2GetInformation(int Id, ref t_nb2Information Information)
        {
            Information = new t_nb2Information();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            eventBLE[5].ev.Reset();
            ble.GetProd();
            if (WaitEvent(ref eventBLE[5]) == true) {
                Production dev_Production = (Production)eventBLE[5].obj;
                Information.Model = (uint)dev_Production.Model;
                Information.SerialNumber = dev_Production.SerialNumber;
                Information.ProductionDate.Year = dev_Production.Date.Year;
                Information.ProductionDate.Month = dev_Production.Date.Month;
                Information.ProductionDate.Day = dev_Production.Date.Day;
                nb2log.Log.Put("nb2GetInformation ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetInformation fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Not supported on the initial model. The reply comes through the shared result slot 9.
        /// </summary>
        public static int nb2GetMemoryCardInformation(int Id, ref t_nb2MemoryCardInformation MemoryCardInformation)
        {
            MemoryCardInformation = new t_nb2MemoryCardInformation();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.GetMemoryCard();
            if (WaitEvent(ref eventBLE[9]) == true) {
                MemoryCardInformation = (t_nb2MemoryCardInformation)eventBLE[9].obj;
                nb2log.Log.Put("nb2GetMemoryCardInformation ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetMemoryCardInformation fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Answers from the model type without asking the device; only the initial model offers
        /// user memory, of UserAreaSize bytes. The parameter shadows the static Possibility field,
        /// which this method leaves unchanged.
        /// </summary>
        public static int nb2GetPossibility(int Id, ref t_nb2Possibility Possibility)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble.IsInitialModel())
            {
                Possibility.ChannelsCount = 16;
                Possibility.UserMemorySize = Const.UserAreaSize;
            }
            else
            {
                Possibility.ChannelsCount = 21;
                Possibility.UserMemorySize = 0;
            }
            return Result.ErrOk;
        }

        /// <summary>
        /// Any nonzero value enables calibration; it affects samples and impedances converted after
        /// this call.
        /// </summary>
        public static int nb2CalibrationDataEnable(int Id, uint Enable)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            CalibrationDataEnable = Convert.ToBoolean(Enable);
            return Result.ErrOk;
        }

        /// <summary>
        /// Reflects the outcome of the last calibration reply: Open clears it through
        /// ResetCalibration, and a successful Calibration event sets it.
        /// </summary>
        public static int nb2GetCalibrated(int Id, ref bool Calibrated)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            Calibrated = ble.Calibrated;
            nb2log.Log.Put("nb2GetCalibrated ok");
            return Result.ErrOk;
        }

        /// <summary>
        /// Derives rate, range and resolution from the stored input range and data rate;
        /// ApplyDataSettings keeps these equal in both settings structures.
        /// </summary>
        public static int nb2GetProperty(int Id, ref t_nb2Property Property)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            GetProperty(acquisitionSettings.DataSettings.InputRange, acquisitionSettings.DataSettings.DataRate, ref Property);
            nb2log.Log.Put("nb2GetProperty");
            return Result.ErrOk;
        }

        /// <summary>
        /// Only stores the mode; the device receives it with the next Start, and nb2GetImpedance
        /// checks it.
        /// </summary>
        public static int nb2SetMode(int Id, ref t_nb2Mode DataMode)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (DataMode.Mode >= Const.ModesCount)
                return Result.ErrParam;
            acquisitionSettings.Mode = DataMode.Mode;
            nb2log.Log.Put("DataMode = {0}", acquisitionSettings.Mode);
            return Result.ErrOk;
        }

        /// <summary>
        /// Validation and storage are done by ApplyDataSettings; nothing is sent until Start.
        /// </summary>
        public static int nb2SetDataSettings(int Id, ref t_nb2DataSettings DataSettings)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            nb2log.Log.Put("nb2SetDataSettings");
            return ApplyDataSettings(DataSettings.DataRate, DataSettings.InputRange, DataSettings.EnabledChannels);
        }

        /// <summary>
        /// Returns the 21-channel copy because it keeps the full 32-bit channel mask.
        /// </summary>
        public static int nb2GetDataSettings(int Id, ref t_nb2DataSettings DataSettings)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            DataSettings = acquisitionSettings21.DataSettings;
            return Result.ErrOk;
        }

        /// <summary>
        /// Stored in the 16-channel structure and copied into the 21-channel one by Start.
        /// </summary>
        public static int nb2SetEventSettings(int Id, ref t_nb2EventSettings EventSettings)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            acquisitionSettings.EventSettings = EventSettings;
            nb2log.Log.Put("EventSettings.EnabledEvents = {0}", acquisitionSettings.EventSettings.EnabledEvents);
            nb2log.Log.Put("EventSettings.ActivityThreshold = {0}", acquisitionSettings.EventSettings.ActivityThreshold);
            return Result.ErrOk;
        }

        /// <summary>
        /// Only the initial model supports this, and the frequency must be 30 to 3000.
        /// </summary>
        public static int nb2SetImpedanceFrequency(int Id, ushort Frequency)
        {
            if(Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (!ble.IsInitialModel())
                return Result.ErrSupport;
            if ((Frequency < 30) || (Frequency > 3000))
                return Result.ErrParam;
            eventBLE[9].ev.Reset();
            ble.SetImpedanceFrequency(Frequency);
            if (WaitEvent(ref eventBLE[9]) == true) {
                nb2log.Log.Put("nb2SetImpedanceFrequency ok, frequency = {0}", Frequency);
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2SetImpedanceFrequency fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// WaitTime is cut to its low byte, so 300 becomes 44; no reply is awaited.
        /// </summary>
        public static int nb2PowerOff(int Id, int WaitTime)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            ble.TurnOff((byte)WaitTime);
            nb2log.Log.Put("nb2PowerOff, WaitTime = {0}", WaitTime);
            return Result.ErrOk;
        }

        public static int nb2Start(int Id)
        {
            return Start(Id);
        }

        public static int nb2Stop(int Id)
        {
            return Stop(Id);
        }

        /// <summary>
        /// The record structure is sent as raw bytes, and the device gets up to 3 seconds to
        /// acknowledge on slot 9.
        /// </summary>
        public static int nb2RecordStart(int Id, ref t_nb2Record Record)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.RecordStart(elririo.Utils.StructureToByteArray(Record));
            if (WaitEventExt(ref eventBLE[9], 3) == true) {
                nb2log.Log.Put("nb2RecordStart ok");
                return Result.ErrOk;
            }
            // On failure a status query tells an existing record apart from other errors; if that
            // query fails too, the plain failure code is returned.
            nb2log.Log.Put("nb2RecordStart fail");
            
            // Запрос reasons RecordingErrors
            eventBLE[2].ev.Reset();
            ble.GetAcquisitionStatus();
            if (WaitEvent(ref eventBLE[2]) == true) {
                t_nb2AcquisitionStatus AcquisitionStatus = (t_nb2AcquisitionStatus)eventBLE[2].obj;
                nb2log.Log.Put("nb2GetAcquisitionStatus ok");
                nb2log.Log.Put("nb2RecordStart, error = {0}", AcquisitionStatus.RecordingErrors);
                if(AcquisitionStatus.RecordingErrors == RecordExists)
                    return Result.ErrRecordExists;
                return Result.ErrFail;
            }
            nb2log.Log.Put("nb2GetAcquisitionStatus fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Not supported on the initial model; the stop is acknowledged on slot 9.
        /// </summary>
        public static int nb2RecordStop(int Id)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.RecordStop();
            if (WaitEvent(ref eventBLE[9]) == true) {
                nb2log.Log.Put("nb2RecordStop ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2RecordStop fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// The reply object on slot 3 is a t_nb2Record; not supported on the initial model.
        /// </summary>
        public static int nb2RecordInformation(int Id, ref t_nb2Record RecordInformation)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[3].ev.Reset();
            ble.GetRecordInformation();
            if (WaitEvent(ref eventBLE[3]) == true) {
                RecordInformation = (t_nb2Record)(eventBLE[3].obj);
                nb2log.Log.Put("nb2RecordInformation ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2RecordInformation fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Only the initial model has user memory, and Size must be at most UserAreaSize bytes.
        /// Size bytes are copied from the reply, so the reply must be at least that long.
        /// </summary>
        public static unsafe int nb2GetUserData(int Id, byte* Buffer, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (!ble.IsInitialModel())
                return Result.ErrSupport;
            if (Size > Const.UserAreaSize)
                return Result.ErrParam;
            eventBLE[8].ev.Reset();
            ble.GetUserMemory(Size);
            if (WaitEvent(ref eventBLE[8]) == true) {
                if (eventBLE[8].obj == null)
                    return Result.ErrFail;
                byte[] userData = (byte[])eventBLE[8].obj;
                Marshal.Copy(userData, 0, (IntPtr)Buffer, (int)Size);
                nb2log.Log.Put("nb2GetUserData ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetUserData fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Copies Size bytes from the caller into a managed array before sending, so the caller's
        /// buffer can be reused once the call returns.
        /// </summary>
        public unsafe static int nb2SetUserData(int Id, byte* Buffer, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (!ble.IsInitialModel())
                return Result.ErrSupport;
            if (Size > Const.UserAreaSize)
                return Result.ErrParam;

            byte[] userData = new byte[Size];
            Marshal.Copy((IntPtr)Buffer, userData, 0, (int)Size);

            eventBLE[9].ev.Reset();
            ble.SetUserMemory(userData);
            if (WaitEvent(ref eventBLE[9]) == true) {
                nb2log.Log.Put("nb2SetUserData ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2SetUserData fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Each output sample is ChannelsCount channel ints, then a zero, then the sample's
        /// trailing value, so ChannelsCount + 2 ints. With 21 channels that is 92 bytes per sample,
        /// and a 1000-byte buffer takes at most 10 samples.
        /// </summary>
        public unsafe static int nb2GetData(int Id, byte* Data, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            int[] values = new int[Possibility.ChannelsCount + 2];
            // Number of whole output samples that fit in Size bytes.
            uint countValues = Size / ((Possibility.ChannelsCount + 2) * 4);
            // Whole samples waiting in the queue, at ChannelsCount + 1 ints each; for example 230
            // queued ints with 21 channels give 10.
            uint countSamples = (uint)data.Count() / (Possibility.ChannelsCount + 1);
            countSamples = Math.Min(countSamples, countValues);
            // Returning ErrOk, which is 0, tells the caller that no bytes were written.
            if (countSamples == 0)
                return Result.ErrOk;
            for (uint i = 0; i < countSamples; i++) {
                for (int j = 0; j < Possibility.ChannelsCount; j++) {
                    if (!data.TryDequeue(out values[j]))
                        return Result.ErrOk;
                }
                int code = 0;
                if (!data.TryDequeue(out code))
                    return Result.ErrOk;
                values[Possibility.ChannelsCount] = 0;
                values[Possibility.ChannelsCount + 1] = code;
                // Sample i goes at byte offset i * (ChannelsCount + 2) * 4 in the caller's buffer.
                Marshal.Copy(values, 0, (IntPtr)Data + (int)i * values.Length * 4, values.Length);
            }
            // Returns the number of bytes written, which is positive and so distinct from the
            // negative error codes.
            return (int)countSamples * (((int)Possibility.ChannelsCount + 2) * 4);
        }

        /// <summary>
        /// Event refers to the first element of the caller's array and Size is that array's length
        /// in bytes. Up to Size / sizeof(t_nb2Event) events are copied, and the byte count is
        /// returned.
        /// </summary>
        public unsafe static int nb2GetEvent(int Id, ref t_nb2Event Event, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            int count = (int)Size / sizeof(t_nb2Event);
            int count_ev = Math.Min(events.Count(), count);
            if (count_ev == 0)
                return Result.ErrOk;
            for (int i = 0; i < count_ev; i++)
            {
                t_nb2Event item;
                if (!events.TryDequeue(out item))
                    return Result.ErrOk;
                // The caller's element is pinned so pointer arithmetic can reach the i-th element
                // after it.
                fixed (t_nb2Event* ptr = &Event)
                {
                    Marshal.Copy(elririo.Utils.StructureToByteArray(item), 0, (IntPtr)(ptr + i), sizeof(t_nb2Event));
                }
            }
            return count_ev * sizeof(t_nb2Event);
        }

        /// <summary>
        /// Automatic mode: scanning cycles on timers, and a device lost during acquisition is
        /// reopened when it is seen again.
        /// </summary>
        public static int nb2ApiInit()
        {
            nb2log.Log.Put("nb2ApiInit");
            ApiInit(false);
            return Result.ErrOk;
        }

        /// <summary>
        /// Manual mode: the caller starts and stops scanning with nb2StartScanning and
        /// nb2StopScanning, and no automatic reconnection happens.
        /// </summary>
        public static int nb2ApiInitExt()
        {
            nb2log.Log.Put("nb2ApiInitExt");
            ApiInit(true);
            return Result.ErrOk;
        }

        /// <summary>
        /// Ends scanning, stops acquisition and closes the remembered device.
        /// </summary>
        public static int nb2ApiDone()
        {
            ApiDone();
            nb2log.Log.Put("nb2ApiDone");
            return Result.ErrOk;
        }

        /// <summary>
        /// Production is replaced with a new value first so it is defined on failure.
        /// </summary>
        public static int nb2GetProduction(int Id, ref Production Production)
        {
            Production = new Production();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            eventBLE[5].ev.Reset();
            ble.GetProd();
            if (WaitEvent(ref eventBLE[5]) == true)
            {
                Production = (Production)eventBLE[5].obj;
                nb2log.Log.Put("nb2GetProduction ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetProduction fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// On the non-initial model the device is factory reset before the production record is
        /// written. The calibration is fetched before the reset and, if valid, written back to
        /// flash page 1 afterwards.
        /// </summary>
        public static int nb2SetProduction(int Id, ref Production Production)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (!ble.IsInitialModel())
            {
                eventBLE[6].ev.Reset();
                // The calibration reply updates calibDev21 and ble.Calibrated in UpdateEvent, and
                // the step below depends on both; this wait's result is not checked.
                ble.GetCalibration();
                WaitEvent(ref eventBLE[6]);

                eventBLE[9].ev.Reset();
                ble.FactoryReset();
                // The factory reset gets up to 3 seconds instead of WaitEvent's one second.
                if(!WaitEventExt(ref eventBLE[9], 3))
                    return Result.ErrFail;

                // Запись калибровки во flash устройства
                if (ble.Calibrated == true)
                {
                    byte[] bufCalibration = elririo.Utils.StructureToByteArray(calibDev21);
                    if(!WriteDevFlash(1, ref bufCalibration, (uint)Marshal.SizeOf(calibDev21)))
                        return Result.ErrFail;
                }
            }                        
            eventBLE[9].ev.Reset();
            ble.SetProd(elririo.Utils.StructureToByteArray(Production));
            if (WaitEvent(ref eventBLE[9]) == true)
            {
                nb2log.Log.Put("nb2SetProduction ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2SetProduction fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// The Calibration handler decodes the reply into nb2Calibration before setting slot 6, so
        /// the field is current once the wait succeeds.
        /// </summary>
        public static int nb2GetCalibration(int Id, ref t_nb2Calibration Calibration)
        {
            Calibration = new t_nb2Calibration();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            eventBLE[6].ev.Reset();
            ble.GetCalibration();
            if (WaitEvent(ref eventBLE[6]) == true)
            {
                Calibration = nb2Calibration;
                nb2log.Log.Put("nb2GetCalibration ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetCalibration fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// On the non-initial model this reads production (which refreshes prodDev21), factory
        /// resets, and rewrites production before storing the new calibration. The order matters:
        /// production must be captured before the reset.
        /// </summary>
        public unsafe static int nb2SetCalibration(int Id, ref t_nb2Calibration Calibration)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (!ble.IsInitialModel()) {
                eventBLE[5].ev.Reset();
                ble.GetProd();
                if (!WaitEvent(ref eventBLE[5]))
                    return Result.ErrFail;

                eventBLE[9].ev.Reset();
                ble.FactoryReset();
                if (!WaitEventExt(ref eventBLE[9], 3))
                    return Result.ErrFail;

                eventBLE[9].ev.Reset();
                ble.SetProd(elririo.Utils.StructureToByteArray(prodDev21));
                if (!WaitEvent(ref eventBLE[9]))
                    return Result.ErrFail;
            }
            
            bool res = false;
            // The initial model receives the packed calibration through a calibration command; the
            // other model gets it written to flash page 1 below.
            if (ble.IsInitialModel())
            {
                CalibrationDev calDev = new CalibrationDev();
                calDev.Date = Calibration.Date;
                calDev.Voltage = Calibration.Voltage;
                // Impedance is stored in units of 100 rounded to a byte, for example 12345 becomes
                // 123, so it must round to at most 255 to fit.
                calDev.Impedance = (byte)Math.Round(((double)Calibration.Impedance / 100), MidpointRounding.AwayFromZero);
                // Only the first 16 channels are packed for the initial model.
                for (int i = 0; i < 16; i++)
                {
                    unsafe
                    {
                        fixed (int* _val150 = Calibration.Range150mV.Value, _off150 = Calibration.Range150mV.Offset,
                            _val300 = Calibration.Range300mV.Value, _off300 = Calibration.Range300mV.Offset)
                        {
                            // Each value becomes three big-endian bytes of its low 24 bits, for
                            // example 0x123456 gives 12 34 56; ApplyCalibration reverses this.
                            calDev.Range150mV.Data[i * 3] = (byte)((_val150[i] >> 16) & 0xFF);
                            calDev.Range150mV.Data[i * 3 + 1] = (byte)((_val150[i] >> 8) & 0xFF);
                            calDev.Range150mV.Data[i * 3 + 2] = (byte)(_val150[i] & 0xFF);

                            calDev.Range300mV.Data[i * 3] = (byte)((_val300[i] >> 16) & 0xFF);
                            calDev.Range300mV.Data[i * 3 + 1] = (byte)((_val300[i] >> 8) & 0xFF);
                            calDev.Range300mV.Data[i * 3 + 2] = (byte)(_val300[i] & 0xFF);

                            // Offsets are stored divided by 4 for the 150 mV range and by 2 for
                            // the 300 mV range, rounded away from zero; ApplyCalibration
                            // multiplies them back, so odd inputs lose their remainder.
                            calDev.Range150mV.Offset[i] = (short)Math.Round((double)_off150[i] / 4, MidpointRounding.AwayFromZero);
                            calDev.Range300mV.Offset[i] = (short)Math.Round((double)_off300[i] / 2, MidpointRounding.AwayFromZero);
                        }
                        fixed (ushort* _impVal = Calibration.CalImpedance.Value)
                        {
                            // Per-channel impedance is also stored in units of 100 in a byte.
                            calDev.ImpDev.Value[i] = (byte)Math.Round((double)_impVal[i] / 100, MidpointRounding.AwayFromZero);
                        }
                    }
                }

                eventBLE[9].ev.Reset();
                ble.SetCalibration(elririo.Utils.StructureToByteArray(calDev));
                if (WaitEvent(ref eventBLE[9]))
                    res = true;
            }
            else
            {
                CalibrationDev21 calDev = new CalibrationDev21();
                calDev.Date = Calibration.Date;
                calDev.Voltage = Calibration.Voltage;
                calDev.Impedance = (byte)Math.Round(((double)Calibration.Impedance / 100), MidpointRounding.AwayFromZero);
                // Same packing as the initial-model branch but for all 21 channels, with each
                // value logged.
                for (int i = 0; i < Const.ChannelsCountMax; i++)
                {
                    unsafe
                    {
                        fixed (int* _val150 = Calibration.Range150mV.Value, _off150 = Calibration.Range150mV.Offset,
                            _val300 = Calibration.Range300mV.Value, _off300 = Calibration.Range300mV.Offset)
                        {
                            calDev.Range150mV.Data[i * 3] = (byte)((_val150[i] >> 16) & 0xFF);
                            calDev.Range150mV.Data[i * 3 + 1] = (byte)((_val150[i] >> 8) & 0xFF);
                            calDev.Range150mV.Data[i * 3 + 2] = (byte)(_val150[i] & 0xFF);

                            calDev.Range300mV.Data[i * 3] = (byte)((_val300[i] >> 16) & 0xFF);
                            calDev.Range300mV.Data[i * 3 + 1] = (byte)((_val300[i] >> 8) & 0xFF);
                            calDev.Range300mV.Data[i * 3 + 2] = (byte)(_val300[i] & 0xFF);

                            calDev.Range150mV.Offset[i] = (short)Math.Round((double)_off150[i] / 4, MidpointRounding.AwayFromZero);
                            calDev.Range300mV.Offset[i] = (short)Math.Round((double)_off300[i] / 2, MidpointRounding.AwayFromZero);
                            
                            nb2log.Log.Put("! range150Value[{0}] = {1}", i, _val150[i]);
                            nb2log.Log.Put("! range300Value[{0}] = {1}", i, _val300[i]);
                            nb2log.Log.Put("! range150Offset[{0}] = {1}", i, _off150[i]);
                            nb2log.Log.Put("! range300Offset[{0}] = {1}", i, _off300[i]);
                        }
                        fixed (ushort* _impVal = Calibration.CalImpedance.Value)
                        {
                            calDev.ImpDev.Value[i] = (byte)Math.Round((double)_impVal[i] / 100, MidpointRounding.AwayFromZero);
                        }
                    }
                }

                byte[] bufCalibration = elririo.Utils.StructureToByteArray(calDev);
                // Written to flash starting at page 1 in UserAreaSize chunks.
                res = WriteDevFlash(1, ref bufCalibration, (uint)Marshal.SizeOf(calDev));
            }

            if (res)
            {
                nb2log.Log.Put("nb2SetCalibration ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2SetCalibration fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// The slot events are created here, so every waiting call needs ApiInit to have run first.
        /// Scanning starts at once only in automatic mode.
        /// </summary>
        private static void ApiInit(bool manualScanning)
        {
            ManualScanning = manualScanning;
            for (int i = 0; i < eventBLE.Length; i++)
                eventBLE[i].ev = new System.Threading.ManualResetEvent(false);
            ShieldModulesInit();
            bleList = new elririo.BluetoothLEList();
            bleList.UpdateEventHandler += UpdateEvent;
            InitScan();
            if(!ManualScanning)
                StartScan();
        }

        /// <summary>
        /// Unsubscribes before stopping the scanner so no further callbacks touch the state being
        /// torn down.
        /// </summary>
        private static void ApiDone()
        {
            if (bleList != null)
            {
                bleList.UpdateEventHandler -= UpdateEvent;
                StopScan();
                bleList = null;
            }
            // Finds the id of the remembered device by name; when there is no match,
            // FirstOrDefault yields a default pair whose key is 0.
            var elem = devices.FirstOrDefault(x => x.Value == LastDevName);
            int id = elem.Key;
            // Stop does nothing unless the id equals nb2Id. The close below runs only when a
            // device name is remembered.
            Stop(id);
            if (!LastDevName.Equals(String.Empty))
                Close(id);
            devices.Clear();
            LastDevName = String.Empty;
            DeviceOpened = false;
            nb2Id = -1;
            if (scanTimer != null)
            {
                scanTimer.Dispose();
                scanTimer = null;
            }
            if (pauseTimer != null)
            {
                pauseTimer.Dispose();
                pauseTimer = null;
            }
        }

        /// <summary>
        /// In automatic mode, scanning alternates between 5 seconds on and 3 seconds off: each
        /// timer stops itself and starts the other. The timer callbacks run on thread-pool threads.
        /// </summary>
        private static void InitScan()
        {
            if (bleList == null)
                return;
            if (!ManualScanning)
            {
                scanTimer = new System.Timers.Timer();
                pauseTimer = new System.Timers.Timer();
                scanTimer.Interval = 5000;
                pauseTimer.Interval = 3000;
                scanTimer.Elapsed += (s, a) => { bleList.StopScan(); scanTimer.Stop(); pauseTimer.Start(); };
                pauseTimer.Elapsed += (s, a) => { bleList.StartScan(); scanTimer.Start(); pauseTimer.Stop(); };
            }
        }

        /// <summary>
        /// Starts the scanner only if it is idle, then restarts the 5-second cycle in automatic
        /// mode.
        /// </summary>
        private static void StartScan()
        {
            if (bleList == null)
                return;
            if (bleList.Scanning == false)
                bleList.StartScan();
            // scanTimer and pauseTimer exist only in automatic mode, which is why they are touched
            // only when ManualScanning is false.
            if(!ManualScanning)
            {
                pauseTimer.Stop();
                scanTimer.Start();
            }
        }

        /// <summary>
        /// Stops both the timer cycle and the scanner, so a timer cannot restart scanning during a
        /// connection attempt.
        /// </summary>
        private static void StopScan()
        {
            if (!ManualScanning)
            {
                scanTimer.Stop();
                pauseTimer.Stop();
            }
            if ((bleList != null) && (bleList.Scanning == true))
                bleList.StopScan();
        }

        /// <summary>
        /// Reopens the lost device and restarts acquisition with the stored settings when it
        /// reappears during acquisition after an unexpected disconnect. The Open and Start results
        /// are not checked, and the flag is cleared either way.
        /// </summary>
        private static void TryToConnect()
        {
            if(ReconnectionRequired && AcquisitionStarted && !LastDevName.Equals(String.Empty))
            {
                nb2log.Log.Put("TryToConnect: {0}", LastDevName);
                var elem = devices.FirstOrDefault(x => x.Value == LastDevName);
                int id = elem.Key;
                Open(id);
                Start(id);
                ReconnectionRequired = false;
            }
        }

        /// <summary>
        /// Adds a device only when its "Name-Model-Address" string is new, so a device reported
        /// again keeps its first id. Each report of the remembered device also tries a
        /// reconnection.
        /// </summary>
        private static void RefreshDeviceList(Object obj, int id)
        {
            DeviceInfo dev = (DeviceInfo)obj;
            String devName = String.Format("{0}-{1}-{2}", dev.Name, dev.Model, dev.Address.ToString());
            if (!devices.ContainsValue(devName))
            {
                devices[id] = devName;
                nb2log.Log.Put("Add: {0}, id = {1}", devName, id);
            }
            if(devName.Equals(LastDevName))
                TryToConnect();
        }

        /// <summary>
        /// Rate comes from the data rate code, and range and resolution are the reference and one
        /// ADC step divided by 4 &gt;&gt; InputRange. For code 0, range is 0.3 V and resolution
        /// about 1.79e-8 V/bit.
        /// </summary>
        public static void GetProperty(byte InputRange, byte DataRate, ref t_nb2Property Property)
        {
            // Вольт
            float vRef = 1.2f;
            // Значимость разряда 24-битного АЦП
            float LSB = vRef / (float)((1 << 24) - 1);
            float[] dataRateHz = { 125.0f, 250.0f, 500.0f, 1000.0f };

            UInt32 coeff = (UInt32)(4 >> InputRange);

            // Частота дискретизации
            Property.Rate = dataRateHz[DataRate];
            // Диапазон значений ЭЭГ[В]
            Property.Range = vRef / coeff;
            // Разрешающая способность ЭЭГ[В/бит]
            Property.Resolution = LSB / coeff;

            nb2log.Log.Put("GetProperty: Rate = {0} Hz; Range = {1} mV; Resolution = {2} V/bit", Property.Rate, Property.Range, (double)Property.Resolution);
        }

        /// <summary>
        /// Decodes a calibration record into nb2Calibration and per-channel gains for the channels
        /// in the current packet layout. The 125 Hz rate passed to GetProperty does not affect
        /// resolution.
        /// </summary>
        private static unsafe void ApplyCalibration(CalibrationDev21 calib)
        {
            nb2Calibration.Date = calib.Date;
            nb2Calibration.Voltage = calib.Voltage;
            nb2Calibration.Impedance = (ushort)(calib.Impedance * 100);
            t_nb2Property _property150mV = new t_nb2Property();
            t_nb2Property _property300mV = new t_nb2Property();
            GetProperty(Const.InputRange150mV, Const.DataRate125Hz, ref _property150mV);
            GetProperty(Const.InputRange300mV, Const.DataRate125Hz, ref _property300mV);

            for (int i = 0; i < ble.pkts.ChannelsCount; i++)
            {
                fixed (int* _val150 = nb2Calibration.Range150mV.Value, _off150 = nb2Calibration.Range150mV.Offset,
                    _val300 = nb2Calibration.Range300mV.Value, _off300 = nb2Calibration.Range300mV.Offset)
                {
                    // The three big-endian bytes go into the top 24 bits and the division by 256
                    // sign-extends them: bytes FF FF FE give 0xFFFFFE00, which is -512, and -512 /
                    // 256 is -2.
                    _val150[i] = (calib.Range150mV.Data[i * 3 + 2] << 8) | (calib.Range150mV.Data[i * 3 + 1] << 16) | (calib.Range150mV.Data[i * 3] << 24);
                    _val150[i] /= 256;
                    _val300[i] = (calib.Range300mV.Data[i * 3 + 2] << 8) | (calib.Range300mV.Data[i * 3 + 1] << 16) | (calib.Range300mV.Data[i * 3] << 24);
                    _val300[i] /= 256;

                    // Inverse of the scaling used in nb2SetCalibration, restoring offsets in the
                    // sample scale.
                    _off150[i] = calib.Range150mV.Offset[i] * 4;
                    _off300[i] = calib.Range300mV.Offset[i] * 2;

                    // Gain = expected counts for the calibration voltage (Voltage / Resolution)
                    // divided by the measured span (value - offset). For example, 50000 expected
                    // over 48000 measured gives about 1.0417.
                    CalibGain150mV[i] = calib.Voltage / _property150mV.Resolution / (_val150[i] - _off150[i]);
                    CalibGain300mV[i] = calib.Voltage / _property300mV.Resolution / (_val300[i] - _off300[i]);
                }

                nb2log.Log.Put("CalibGain150mV[{0}] = {1}", i, CalibGain150mV[i]);
                nb2log.Log.Put("CalibGain300mV[{0}] = {1}", i, CalibGain300mV[i]);

                fixed (ushort* _impVal = nb2Calibration.CalImpedance.Value)
                {
                    _impVal[i] = (ushort)(calib.ImpDev.Value[i] * 100);
                    if (_impVal[i] != 0)
                    {
                        // Impedance gain is the reference impedance over this channel's measured
                        // one; a zero reading leaves the gain at 1 to avoid dividing by zero.
                        CalibGainImp[i] = (double)nb2Calibration.Impedance / _impVal[i];
                    }
                    else
                        CalibGainImp[i] = 1;
                }

                fixed (short* _off = nb2Calibration.CalImpedance.Offset)
                {
                    _off[i] = 0;
                }
            }
        }

        /// <summary>
        /// Same decoding as the 21-channel overload, applied to the initial model's record layout.
        /// </summary>
        private static unsafe void ApplyCalibration(CalibrationDev calib)
        {
            nb2Calibration.Date = calib.Date;
            nb2Calibration.Voltage = calib.Voltage;
            nb2Calibration.Impedance = (ushort)(calib.Impedance * 100);
            t_nb2Property _property150mV = new t_nb2Property();
            t_nb2Property _property300mV = new t_nb2Property();
            GetProperty(Const.InputRange150mV, Const.DataRate125Hz, ref _property150mV);
            GetProperty(Const.InputRange300mV, Const.DataRate125Hz, ref _property300mV);

            for (int i = 0; i < ble.pkts.ChannelsCount; i++)
            {
                fixed (int* _val150 = nb2Calibration.Range150mV.Value, _off150 = nb2Calibration.Range150mV.Offset,
                    _val300 = nb2Calibration.Range300mV.Value, _off300 = nb2Calibration.Range300mV.Offset)
                {
                    _val150[i] = (calib.Range150mV.Data[i * 3 + 2] << 8) | (calib.Range150mV.Data[i * 3 + 1] << 16) | (calib.Range150mV.Data[i * 3] << 24);
                    _val150[i] /= 256;
                    _val300[i] = (calib.Range300mV.Data[i * 3 + 2] << 8) | (calib.Range300mV.Data[i * 3 + 1] << 16) | (calib.Range300mV.Data[i * 3] << 24);
                    _val300[i] /= 256;

                    _off150[i] = calib.Range150mV.Offset[i] * 4;
                    _off300[i] = calib.Range300mV.Offset[i] * 2;

                    CalibGain150mV[i] = calib.Voltage / _property150mV.Resolution / (_val150[i] - _off150[i]);
                    CalibGain300mV[i] = calib.Voltage / _property300mV.Resolution / (_val300[i] - _off300[i]);
                }

                nb2log.Log.Put("CalibGain150mV[{0}] = {1}", i, CalibGain150mV[i]);
                nb2log.Log.Put("CalibGain300mV[{0}] = {1}", i, CalibGain300mV[i]);

                fixed(ushort* _impVal = nb2Calibration.CalImpedance.Value)
                {
                    _impVal[i] = (ushort)(calib.ImpDev.Value[i] * 100);
                    if (_impVal[i] != 0)
                    {
                        CalibGainImp[i] = (double)nb2Calibration.Impedance / _impVal[i];
                    }
                    else
                        CalibGainImp[i] = 1;
                }

                fixed (short* _off = nb2Calibration.CalImpedance.Offset)
                {
                    _off[i] = 0;
                }
            }
        }

        /// <summary>
        /// Sets all gains to 1 and the calibration to defaults so stale data from an earlier device
        /// does not affect samples. It dereferences ble, so it needs a live connection object.
        /// </summary>
        private static void ResetCalibration()
        {
            nb2Calibration = new t_nb2Calibration();
            for (int i = 0; i < Const.ChannelsCountMax; i++)
            {
                CalibGain150mV[i] = 1;
                CalibGain300mV[i] = 1;
                CalibGainImp[i] = 1;
            }
            ble.Calibrated = false;
        }

        /// <summary>
        /// Runs on whichever thread the connection or scanner raises events on. It fills the queues
        /// and the device list, and for each reply stores obj and result before setting its slot so
        /// the waiting caller sees them.
        /// </summary>
        private unsafe static void UpdateEvent(Object sender, elririo.UpdateEventArgs e)
        {
            switch(e.eventType)
            {
                case elririo.EventType.Data:
                    // Drops the whole packet when the queue is already over its cap.
                    if (data.Count() > Const.DataBufferCount)
                        return;
                    if (AcquisitionStarted)
                    {
                        byte[] dat = (byte[])e.obj;
                        // A packet holds SamplesCount samples of ChannelsCount + 1 ints each, read
                        // in the machine's byte order at offset (i + j * (ChannelsCount + 1)) * 4.
                        for(int j = 0; j < ble.pkts.SamplesCount; j++)
                            for (int i = 0; i < ble.pkts.ChannelsCount+1; i++)
                            {
                                int res = BitConverter.ToInt32(dat, ((i + j * (ble.pkts.ChannelsCount+1)) * 4));
                                // The trailing value of each sample, and any value equal to
                                // 0x7fffffff, is queued unscaled.
                                if (i != ble.pkts.ChannelsCount && res != 0x7fffffff)
                                {
                                    // Scaling truncates toward zero. For example, raw 1000 becomes
                                    // 1353; with an offset of 40 and a gain of 1.01, the
                                    // calibrated value is (1353 - 40) * 1.01, about 1326.13, which
                                    // rounds to 1326.
                                    res = (int)(res * Const.AdcGain);
                                    if (CalibrationDataEnable && ble.Calibrated)
                                    {
                                        // The range is taken from the 16-channel settings, which
                                        // ApplyDataSettings keeps equal to the 21-channel copy.
                                        if (acquisitionSettings.DataSettings.InputRange == Const.InputRange150mV)
                                        {
                                            fixed (int* __off150 = nb2Calibration.Range150mV.Offset)
                                            {
                                                res -= __off150[i];
                                            }
                                            res = (int)Math.Round(res * CalibGain150mV[i], MidpointRounding.AwayFromZero);
                                        }
                                        else
                                        {
                                            fixed (int* __off300 = nb2Calibration.Range300mV.Offset)
                                            {
                                                res -= __off300[i];
                                            }
                                            res = (int)Math.Round(res * CalibGain300mV[i], MidpointRounding.AwayFromZero);
                                        }
                                    }                                        
                                }
                                data.Enqueue(res);
                            }
                    }
                    break;
                case elririo.EventType.Event:
                    if (events.Count() > Const.EventBufferCount)
                        return;
                    elririo.t_Event _eventDev = new elririo.t_Event();
                    t_nb2Event _event = new t_nb2Event();
                    var buffer = (byte[])e.obj;
                    // The buffer is cut into device-event-sized records; any trailing partial
                    // record is ignored.
                    int val_ev = buffer.Length / Marshal.SizeOf(_eventDev);
                    byte[] _buf = new byte[Marshal.SizeOf(_eventDev)];
                    object objEv = _eventDev;
                    for (int i = 0; i < val_ev; i++)
                    {
                        Array.Copy(buffer, (i * Marshal.SizeOf(_eventDev)), _buf, 0, Marshal.SizeOf(_eventDev));
                        elririo.Utils.ByteArrayToStructure(_buf, ref objEv);
                        _eventDev = (elririo.t_Event)objEv;
                        _event.Type = _eventDev.Type;
                        _event.Value = _eventDev.Value;
                        _event.Number = _eventDev.Number;
                        _event.Counter = _eventDev.Counter;
                        _event.Acceleration.X = (float)(_eventDev.Acceleration.X * Const.AccResolution);
                        _event.Acceleration.Y = (float)(_eventDev.Acceleration.Y * Const.AccResolution);
                        _event.Acceleration.Z = (float)(_eventDev.Acceleration.Z * Const.AccResolution);
                        // t_nb2Event is a struct, so enqueueing stores a copy and reusing _event
                        // in the next iteration does not alter queued items.
                        events.Enqueue(_event);
                    }
                    nb2log.Log.Put("count_ev = {0}", val_ev);
                    break;
                case elririo.EventType.DevInfo:
                    RefreshDeviceList(e.obj, e.id);
                    break;
                case elririo.EventType.Open:
                    eventBLE[0].result = e.result;
                    eventBLE[0].ev.Set();
                    break;
                case elririo.EventType.Batt:
                    eventBLE[1].obj = e.obj;
                    eventBLE[1].result = e.result;
                    eventBLE[1].ev.Set();
                    break;
                case elririo.EventType.AcqStatus:
                    eventBLE[2].obj = e.obj;
                    eventBLE[2].result = e.result;
                    eventBLE[2].ev.Set();
                    break;
                case elririo.EventType.AcqInfo:
                    eventBLE[3].obj = e.obj;
                    eventBLE[3].result = e.result;
                    eventBLE[3].ev.Set();
                    break;
                case elririo.EventType.Imp:
                    eventBLE[4].obj = e.obj;
                    eventBLE[4].result = e.result;
                    eventBLE[4].ev.Set();
                    break;
                case elririo.EventType.Production:
                    eventBLE[5].obj = e.obj;
                    eventBLE[5].result = e.result;
                    eventBLE[5].ev.Set();
                    // Keeps a copy of the production record so nb2SetCalibration can restore it
                    // after a factory reset.
                    if (eventBLE[5].obj != null)
                        prodDev21 = (Production)eventBLE[5].obj;
                    else
                        prodDev21 = new Production();
                    break;
                case elririo.EventType.Calibration:
                    eventBLE[6].obj = e.obj;
                    eventBLE[6].result = e.result;
                    // The decoded calibration is applied before the slot is set, so
                    // nb2GetCalibration and nb2SetProduction read finished data. A failed reply
                    // resets calibration instead.
                    if (eventBLE[6].result == elririo.BleResult.Ok) {
                        if (ble.IsInitialModel())
                        {
                            Dll.ApplyCalibration((CalibrationDev)eventBLE[6].obj);
                        }
                        else
                        {
                            calibDev21 = (CalibrationDev21)eventBLE[6].obj;
                            Dll.ApplyCalibration(calibDev21);
                        }                        
                        ble.Calibrated = true;
                    } else {
                        ResetCalibration();
                    }
                    eventBLE[6].ev.Set();
                    break;
                case elririo.EventType.UsageStats:
                    eventBLE[7].obj = e.obj;
                    eventBLE[7].result = e.result;
                    eventBLE[7].ev.Set();
                    break;
                case elririo.EventType.Memory:
                    eventBLE[8].obj = e.obj;
                    eventBLE[8].result = e.result;
                    eventBLE[8].ev.Set();
                    break;
                case elririo.EventType.Result:
                    eventBLE[9].obj = e.obj;
                    eventBLE[9].result = e.result;
                    eventBLE[9].ev.Set();
                    break;
                // These reply types are accepted and ignored.
                case elririo.EventType.FactoryReset:
                case elririo.EventType.Record:
                    break;
                case elririo.EventType.Disconnected:
                    // Reconnection is scheduled only in automatic mode and only when the close was
                    // not requested.
                    if(ManualScanning)
                        ReconnectionRequired = false;
                    else
                        ReconnectionRequired = !ClosedByUser;
                    // While still opening, a disconnect ends the pending Open wait at once with an
                    // error instead of letting it time out.
                    if (DeviceOpened == false)
                    {
                        eventBLE[0].result = elririo.BleResult.Error;
                        eventBLE[0].ev.Set();
                    }
                    else
                    {
                        // On an unexpected drop, the connection object is released and scanning
                        // resumes so TryToConnect can find the device again. DeviceOpened and
                        // nb2Id are left as they are.
                        if (ClosedByUser == false)
                        {
                            if (!LastDevName.Equals(String.Empty))
                            {
                                var elem = devices.FirstOrDefault(x => x.Value == LastDevName);
                                Close(elem.Key);
                            }
                            if (!ManualScanning)
                                StartScan();
                        }
                        nb2log.Log.Put("EventType.Disconnected, ClosedByUser = {0}, LastDevName = {1}", ClosedByUser, LastDevName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Releases the connection after a failed open; in automatic mode it also empties the
        /// device list and restarts scanning.
        /// </summary>
        private static void Clear()
        {
            if (ble != null)
            {
                ble.Clear();
                ble = null;
                GC.Collect();
            }
            if (!ManualScanning)
            {
                devices.Clear();
                StartScan();
            }
        }

        /// <summary>
        /// Discards queued events, stops scanning during the connection attempt, and resets
        /// calibration so nothing from a previous device applies.
        /// </summary>
        private static int Open(int Id)
        {
            int status = Result.ErrFail;
            ClosedByUser = false;
            nb2log.Log.Put("Open, id = {0}", Id);
            events.Clear();
            if (!devices.ContainsKey(Id))
                return Result.ErrId;
            StopScan();
            // An existing connection object is reused, and its handler is attached only once, when
            // it is created.
            if (ble == null)
            {
                ble = new elririo.BluetoothLE();
                ble.UpdateEventHandler += UpdateEvent;
            }
            String devName;
            devices.TryGetValue(Id, out devName);
            ble.SetDeviceName(devName);
            ResetCalibration();
            eventBLE[0].ev.Reset();
            OpenTimeOut = false;
            ble.Open();
            // Results other than Ok and the service error leave the status at ErrFail but keep the
            // connection object.
            if (eventBLE[0].ev.WaitOne(TimeSpan.FromSeconds(OpenTimeoutS+1)) == true)
            {
                if (eventBLE[0].result == elririo.BleResult.Ok)
                {
                    DeviceOpened = true;
                    nb2log.Log.Put("Open ok");
                    status = Result.ErrOk;
                }
                if (eventBLE[0].result == elririo.BleResult.ServiceOrCharacteristicNotObtained)
                {
                    Clear();
                    nb2log.Log.Put("Open fail, service or characteristic not obtained");
                    status = Result.ErrObtained;
                }
            }
            else
            {
                OpenTimeOut = true;
                Clear();
                nb2log.Log.Put("Open fail, timeout exceeded");
                status = Result.ErrFail;
            }

            // The name is remembered only on success; ApiDone, reconnection and the Disconnected
            // handler all rely on it.
            LastDevName = (status == Result.ErrOk) ? devices[Id] : String.Empty;

            return status;
        }

        /// <summary>
        /// The Id is only logged; the single current connection is closed whichever id is passed.
        /// </summary>
        private static int Close(int Id)
        {
            nb2log.Log.Put("Close, id = {0}", Id);
            if (ble != null)
            {
                ble.Close();
                ble = null;
            }
            return Result.ErrOk;
        }

        /// <summary>
        /// Waits up to one second without resetting the slot, so callers must reset it before
        /// sending the request. A reply with a non-Ok result counts as failure.
        /// </summary>
        private static bool WaitEvent(ref EventBLE ev)
        {
            bool res = false;
            if (ev.ev.WaitOne(TimeSpan.FromSeconds(1)) == true)
                if (ev.result == elririo.BleResult.Ok)
                    res = true;
            nb2log.Log.Put("WaitEvent, ev.result = {0}, res = {1}", ev.result.ToString(), res);
            return res;
        }

        /// <summary>
        /// Same as WaitEvent with a caller-chosen timeout in seconds, used for slower operations
        /// such as factory reset and record start.
        /// </summary>
        private static bool WaitEventExt(ref EventBLE ev, double time)
        {
            bool res = false;
            if (ev.ev.WaitOne(TimeSpan.FromSeconds(time)) == true)
                if (ev.result == elririo.BleResult.Ok)
                    res = true;
            nb2log.Log.Put("WaitEvent, ev.result = {0}, res = {1}", ev.result.ToString(), res);
            return res;
        }

        /// <summary>
        /// Rate and range are validated against their counts before anything is stored; nothing is
        /// sent to the device until Start.
        /// </summary>
        private static int ApplyDataSettings(byte DataRate, byte InputRange, UInt32 EnabledChannels)
        {
            if (DataRate >= Const.DataRatesCount)
                return Result.ErrParam;
            if (InputRange >= Const.InputRangesCount)
                return Result.ErrParam;
            acquisitionSettings.DataSettings.DataRate = DataRate;
            acquisitionSettings.DataSettings.InputRange = InputRange;
            // The 16-channel copy keeps only the low 16 bits of the mask, so 0x1FFFFF becomes
            // 0xFFFF there while the 21-channel copy keeps all bits.
            acquisitionSettings.DataSettings.EnabledChannels = (UInt16)EnabledChannels;
            acquisitionSettings21.DataSettings.EnabledChannels = EnabledChannels;
            acquisitionSettings21.DataSettings.DataRate = DataRate;
            acquisitionSettings21.DataSettings.InputRange = InputRange;
            nb2log.Log.Put("Settings.DataRate = {0}", acquisitionSettings.DataSettings.DataRate);
            nb2log.Log.Put("Settings.InputRange = {0}", acquisitionSettings.DataSettings.InputRange);
            nb2log.Log.Put("Settings.EnabledChannels = 0x{0:X8}", acquisitionSettings.DataSettings.EnabledChannels);
            nb2log.Log.Put("Settings.EnabledChannels21 = 0x{0:X8}", acquisitionSettings21.DataSettings.EnabledChannels);
            return Result.ErrOk;
        }

        /// <summary>
        /// Clears queued samples so data from an earlier run does not mix with the new one, then
        /// sends the settings structure that matches the model.
        /// </summary>
        private static int Start(int Id)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            data.Clear();
            nb2log.Log.Put("Model = {0}", ble.Production.Model);
            if (ble.IsInitialModel())
            {
                nb2log.Log.Put("AcquisitionStart NB2_EEG16");
                ble.SetEnabledChannels((UInt16)acquisitionSettings.DataSettings.EnabledChannels);
                ble.AcquisitionStart(elririo.Utils.StructureToByteArray(acquisitionSettings));
            }
            else
            {
                nb2log.Log.Put("AcquisitionStart NB2_EEG21");
                // Settings are kept in the 16-channel structure and copied into the 21-channel one
                // just before starting; ApplyDataSettings also sets the data settings on
                // acquisitionSettings21 directly.
                acquisitionSettings21.Mode = acquisitionSettings.Mode;
                acquisitionSettings21.Ref = acquisitionSettings.Ref;
                acquisitionSettings21.Adjustment.Boost = acquisitionSettings.Adjustment.Boost;
                acquisitionSettings21.Adjustment.Dithering = acquisitionSettings.Adjustment.Dithering;
                acquisitionSettings21.DataSettings.DataRate = acquisitionSettings.DataSettings.DataRate;
                acquisitionSettings21.DataSettings.InputRange = acquisitionSettings.DataSettings.InputRange;
                acquisitionSettings21.EventSettings.ActivityThreshold = acquisitionSettings.EventSettings.ActivityThreshold;
                acquisitionSettings21.EventSettings.EnabledEvents = acquisitionSettings.EventSettings.EnabledEvents;
                ble.SetEnabledChannels(acquisitionSettings21.DataSettings.EnabledChannels);
                ble.AcquisitionStart(elririo.Utils.StructureToByteArray(acquisitionSettings21));
            }
            AcquisitionStarted = true;            
            nb2log.Log.Put("nb2Start");
            return Result.ErrOk;
        }

        /// <summary>
        /// Calling this again is harmless: the stop command is sent only while acquisition is
        /// marked as running.
        /// </summary>
        private static int Stop(int Id)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (AcquisitionStarted)
            {
                ble.AcquisitionStop();
                AcquisitionStarted = false;
            }
            nb2log.Log.Put("nb2Stop");
            return Result.ErrOk;
        }

        /// <summary>
        /// Stored only; the device receives it with the next Start.
        /// </summary>
        public static int nb2SetAdjustment(int Id, ref t_nb2Adjustment Adjust)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            acquisitionSettings.Adjustment = Adjust;
            nb2log.Log.Put("Adjustment.Boost = {0}", acquisitionSettings.Adjustment.Boost);
            nb2log.Log.Put("Adjustment.Dithering = {0}", acquisitionSettings.Adjustment.Dithering);
            return Result.ErrOk;
        }

        public static int nb2SetAdcRef(int Id, ref t_nb2AdcRef AdcRef)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            acquisitionSettings.Ref = AdcRef.Ref;
            nb2log.Log.Put("AdcRef = {0}", acquisitionSettings.Ref);
            return Result.ErrOk;
        }

        /// <summary>
        /// Only the initial model supports usage statistics, which arrive on slot 7.
        /// </summary>
        public static int nb2GetUsageStats(int Id, ref t_nb2UsageStats UsageStats)
        {
            UsageStats = new t_nb2UsageStats();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null) {
                nb2log.Log.Put("nb2GetUsageStats fail");
                return Result.ErrFail;
            }
            if (!ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[7].ev.Reset();
            ble.GetUsageStats();
            if (WaitEvent(ref eventBLE[7]) == true)
            {
                UsageStats = (t_nb2UsageStats)eventBLE[7].obj;
                nb2log.Log.Put("nb2GetUsageStats ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetUsageStats fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// fileName must point to a zero-terminated UTF-16 string; at most 255 bytes are read.
        /// Length counts byte pairs until a 00 00 pair, so "ab" (61 00 62 00 00 00) gives 4 bytes.
        /// </summary>
        public static unsafe int nb2StartLogging(int level, byte* fileName)
        {
            if (level > Const.VerboseLevels)
                return Result.ErrParam;
            if (fileName == null)
                return Result.ErrParam;
            byte[] buf = new byte[256];
            Marshal.Copy((IntPtr)fileName, buf, 0, buf.Length-1);
            int strLen = 0;
            for(int i=0; i<buf.Length; i+=2) {
                if (buf[i] == 0 && buf[i + 1] == 0)
                    break;
                strLen += 2;
            }

            String str = String.Empty;
            try
            {
                str = System.Text.Encoding.Unicode.GetString(buf, 0, strLen);
            }
            catch (Exception e)
            {
                nb2log.Log.Put("Exception: Encoding.Unicode error. " + e.Message);
                return Result.ErrParam;
            }

            // If logging fails to start, ErrFail is returned.
            bool res = nb2log.Log.Init(level, str);
            if (!res) {
                nb2log.Log.Put("nb2StartLogging fail");
                return Result.ErrFail;
            }
            nb2log.Log.Put("nb2StartLogging ok, level = {0}, file = {1}", level, str);
            return Result.ErrOk;
        }

        public static int nb2StopLogging()
        {
            nb2log.Log.Put("nb2StopLogging");
            nb2log.Log.Done();
            return Result.ErrOk;
        }

        /// <summary>
        /// Ids obtained earlier stop being valid until the scanner reports the devices again.
        /// </summary>
        public static int nb2ClearDeviceList()
        {
            devices.Clear();
            nb2log.Log.Put("nb2ClearDeviceList");
            return Result.ErrOk;
        }

        /// <summary>
        /// Allowed only in manual mode, because in automatic mode the timers drive scanning.
        /// </summary>
        public static int nb2StartScanning()
        {
            if (!ManualScanning)
            {
                nb2log.Log.Put("nb2StartScanning fail");
                return Result.ErrFail;
            }
            
            StartScan();
            nb2log.Log.Put("nb2StartScanning ok");
            return Result.ErrOk;
        }

        public static int nb2StopScanning()
        {
            if (!ManualScanning)
            {
                nb2log.Log.Put("nb2StopScanning fail");
                return Result.ErrFail;
            }

            StopScan();
            nb2log.Log.Put("nb2StopScanning ok");
            return Result.ErrOk;
        }

        /// <summary>
        /// Unsupported on all models.
        /// </summary>
        public static int nb2MemoryCardFormat(int Id)
        {
            return Result.ErrSupport;
        }

        /// <summary>
        /// The non-initial model's supply is switched on and given 500 ms before the parameters are
        /// requested.
        /// </summary>
        public static int nb2GetUartParameters(int Id, ref t_nb2UartParameters UartParameters)
        {
            UartParameters = new t_nb2UartParameters();
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            ble.SetAvdd(1 /* 1 - on */);
            System.Threading.Thread.Sleep(500);
            eventBLE[9].ev.Reset();
            ble.GetUartParameters();
            if (WaitEvent(ref eventBLE[9]) == true) {
                UartParameters = (t_nb2UartParameters)eventBLE[9].obj;
                nb2log.Log.Put("nb2GetUartParameters ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2GetUartParameters fail");
            return Result.ErrFail;
        }

        public static int nb2SetUartParameters(int Id, ref t_nb2UartParameters UartParameters)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.SetUartParameters(UartParameters);
            if (WaitEvent(ref eventBLE[9]) == true) {
                nb2log.Log.Put("SetUartParameters ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("SetUartParameters fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Count holds the reply length even when it is larger than Size and ErrParam is returned,
        /// in which case nothing is copied.
        /// </summary>
        public static unsafe int nb2UartRead(int Id, byte* Data, uint Size, ref uint Count)
        {
            Count = 0;
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            eventBLE[9].ev.Reset();
            ble.UartRead();
            if (WaitEvent(ref eventBLE[9]) == true) {
                byte[] dat = (byte[])eventBLE[9].obj;
                Count = (uint)dat.Length;
                if (Count > Size)
                    return Result.ErrParam;
                Marshal.Copy(dat, 0, (IntPtr)Data, (int)Count);

                nb2log.Log.Put("nb2UartRead ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2UartRead fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Sends at most 128 bytes prefixed with their length: the data is shifted one byte right
        /// and the count is placed first, so AA BB CC becomes 03 AA BB CC.
        /// </summary>
        public static unsafe int nb2UartWrite(int Id, byte* Data, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel())
                return Result.ErrSupport;
            if (Data == (byte*)IntPtr.Zero || Size > 128)
                return Result.ErrParam;
            byte[] buf = new byte[Size + 1];
            Marshal.Copy((IntPtr)Data, buf, 0, (int)Size);
            Array.ConstrainedCopy(buf, 0, buf, 1, buf.Length - 1);
            buf[0] = (byte)Size;
            eventBLE[9].ev.Reset();
            ble.UartWrite(buf);
            if (WaitEvent(ref eventBLE[9]) == true) {
                nb2log.Log.Put("nb2UartWrite ok");
                return Result.ErrOk;
            }
            nb2log.Log.Put("nb2UartWrite fail");
            return Result.ErrFail;
        }

        /// <summary>
        /// Allocates the fixed-size arrays the records need (6-byte head, 64-byte sign, 20 modules
        /// with 255-byte names and 32-byte codes) and drops any loaded protection data.
        /// </summary>
        public static void ShieldModulesInit()
        {
            shieldRec = new t_shieldRec();
            shieldRec.Head = new byte[6];
            shieldRec.Sign = new byte[64];
            shieldModules = new t_shieldModule[20];
            for (int i = 0; i < shieldModules.Length; i++)
            {
                shieldModules[i].Name = new byte[255];
                shieldModules[i].SwCode = new byte[32];
            }
        }

        /// <summary>
        /// Reads Size bytes starting at page in UserAreaSize chunks, moving 3 pages per chunk. For
        /// 400 bytes from page p it reads 168 at p, 168 at p + 3 and 64 at p + 6. Data must hold at
        /// least Size bytes.
        /// </summary>
        public static Boolean ReadDevFlash(uint page, ref byte[] Data, uint Size)
        {
            uint p = page;
            nb2log.Log.Put("ReadDevFlash, page = " + page + ", size = " + Size);
            for (int i = 0; i < Size / Const.UserAreaSize; i++)
            {
                eventBLE[8].ev.Reset();
                ble.GetDevMemory(p, Const.UserAreaSize);
                if (!WaitEvent(ref eventBLE[8])) {
                    nb2log.Log.Put("ReadDevFlash error");
                    return false;
                }
                byte[] buf = (byte[])eventBLE[8].obj;
                Array.Copy(buf, 0, Data, i * Const.UserAreaSize, Const.UserAreaSize);
                p += 3;
            }

            if (Size % Const.UserAreaSize > 0)
            {
                eventBLE[8].ev.Reset();
                ble.GetDevMemory(p, Size % Const.UserAreaSize);
                if (!WaitEvent(ref eventBLE[8])) {
                    nb2log.Log.Put("ReadDevFlash error");
                    return false;
                }
                byte[] buf = (byte[])eventBLE[8].obj;
                Array.Copy(buf, 0, Data, (Size / Const.UserAreaSize) * Const.UserAreaSize, Size % Const.UserAreaSize);
            }
            return true;
        }

        /// <summary>
        /// Writes in the same chunk and page steps as ReadDevFlash and stops at the first
        /// unacknowledged chunk. Pages written before that point keep their new contents.
        /// </summary>
        public static Boolean WriteDevFlash(uint page, ref byte[] Data, uint Size)
        {
            byte[] val = new byte[Const.UserAreaSize];
            uint p = page;
            for (int i = 0; i < Size / Const.UserAreaSize; i++)
            {
                Array.Copy(Data, i * Const.UserAreaSize, val, 0, Const.UserAreaSize);
                eventBLE[9].ev.Reset();
                ble.SetDevMemory(val, Const.UserAreaSize, p);
                if (!WaitEvent(ref eventBLE[9])) {
                    nb2log.Log.Put("WriteDevFlash error");
                    return false;
                }
                p += 3;
            }

            if (Size % Const.UserAreaSize > 0)
            {
                Array.Copy(Data, (Size / Const.UserAreaSize) * Const.UserAreaSize, val, 0, Size % Const.UserAreaSize);
                eventBLE[9].ev.Reset();
                ble.SetDevMemory(val, Size % Const.UserAreaSize, p);
                if (!WaitEvent(ref eventBLE[9])) {
                    nb2log.Log.Put("WriteDevFlash error");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The protected area starts at page 128 on the non-initial model and at page 3 otherwise,
        /// including when nothing is connected.
        /// </summary>
        public static Boolean LoadProtEEPROM(ref byte[] Data, uint Size)
        {
            uint p = 3;
            if(ble != null && !ble.IsInitialModel())
                p = 128;
            bool x = ReadDevFlash(p, ref Data, Size);
            return x;
        }

        /// <summary>
        /// Offset + Size must stay within the 1120-byte area. The read always starts at the
        /// beginning and covers Offset + Size bytes, then only the requested slice is copied out.
        /// </summary>
        public static unsafe int nb2GetProtData(int Id, uint Offset, byte* Buffer, uint Size)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;            
            if (ble.IsInitialModel()) {
                const uint allMemSize = Const.DevPageSize * 20;
                if (Offset + Size > allMemSize)
                    return Result.ErrParam;
            } else {
                const uint allMemSize = 56 * 20;
                if (Offset + Size > allMemSize)
                    return Result.ErrParam;
            }
            byte[] buff = new byte[Offset + Size];
            if (!LoadProtEEPROM(ref buff, Offset + Size))
            {
                nb2log.Log.Put("nb2GetProtData fail");
                return Result.ErrFail;
            }
            Marshal.Copy(buff, (int)Offset, (IntPtr)Buffer, (int)Size);
            nb2log.Log.Put("nb2GetProtData ok");
            return Result.ErrOk;
        }

        /// <summary>
        /// Writes from the start of the area at the model's start page; Size is limited to 1120
        /// bytes.
        /// </summary>
        public unsafe static int nb2SetProtData(int Id, byte* Buffer, uint Size)
        {
            uint page = 3;
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            if (ble.IsInitialModel()) {
                const uint allMemSize = Const.DevPageSize * 20;
                if (Size > allMemSize)
                    return Result.ErrParam;
            } else {
                const uint allMemSize = 56 * 20;
                if (Size > allMemSize)
                    return Result.ErrParam;
                page = 128;
            }
            byte[] buff = new byte[Size];
            Marshal.Copy((IntPtr)Buffer, buff, 0, (int)Size);
            bool x = WriteDevFlash(page, ref buff, Size);
            if (!x)
            {
                nb2log.Log.Put("nb2SetProtData fail");
                return Result.ErrFail;
            }
            nb2log.Log.Put("nb2SetProtData ok");
            return Result.ErrOk;
        }

        /// <summary>
        /// Sends exactly 16 bytes from Buffer and does not wait for a reply.
        /// </summary>
        public unsafe static int nb2Unprotect(int Id, byte* Buffer)
        {
            if (Id != nb2Id)
                return Result.ErrId;
            if (ble == null)
                return Result.ErrFail;
            const int smSize = 16;
            byte[] buff = new byte[smSize];
            Marshal.Copy((IntPtr)Buffer, buff, 0, buff.Length);
            ble.Unprotect(buff);
            nb2log.Log.Put("nb2Unprotect");
            return Result.ErrOk;
        }

        /// <summary>
        /// Reads 32 bytes from Guid, decodes them as UTF-8 and compares them in upper case with
        /// each module's code. This happens only when the loaded record matches the connected
        /// device's model and serial. The first matching module decides the result.
        /// </summary>
        public unsafe static bool nb2ModuleAllowed(int Id, char* Guid, ref uint Retries)
        {
            if (Id != nb2Id)
                return false;
            if (ble == null)
                return false;
            bool res = false;
            Retries = 0;
            byte[] buff = new byte[32];
            Marshal.Copy((IntPtr)Guid, buff, 0, buff.Length);
            string s1 = System.Text.Encoding.UTF8.GetString(buff).ToUpper();
            if ((shieldRec.Model == (uint)ble.Production.Model) && (shieldRec.SerialNumber == ble.Production.SerialNumber))
            {
                for (int i = 0; i < shieldRec.ModulesCount; i++)
                {
                    string s = System.Text.Encoding.UTF8.GetString(shieldModules[i].SwCode).ToUpper();
                    nb2log.Log.Put(s);
                    nb2log.Log.Put(s1);
                    if (s.Equals(s1))
                    {
                        double shieldDate = shieldModules[i].Date;
                        // A date of 0 means no expiry.
                        if (shieldDate == 0)
                        {
                            nb2log.Log.Put("Date: unlimited");
                            res = true;
                            break;
                        }
                        // Dates are OLE Automation day numbers: a module dated 100.0, checked when
                        // now is 101.5, is refused, while one dated 102.0 is allowed.
                        double century = DateTime.Now.ToOADate();
                        if (shieldDate >= century)
                        {
                            nb2log.Log.Put("Date: " + shieldDate.ToString() + " >= " + century.ToString());
                            nb2log.Log.Put("Date: " + DateTime.FromOADate(shieldDate).ToString() + " >= " + DateTime.FromOADate(century).ToString());
                            res = true;
                            break;
                        }
                        nb2log.Log.Put("Date: " + shieldDate.ToString() + " < " + century.ToString());
                        nb2log.Log.Put("Date: " + DateTime.FromOADate(shieldDate).ToString() + " < " + DateTime.FromOADate(century).ToString());
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Loads the protection record and its modules, keeps them only if they belong to the
        /// connected device and their signature verifies, and resets them otherwise.
        /// </summary>
        private static void LoadProtData()
        {
            byte[] buff;
            if(ble.IsInitialModel())
                buff = new byte[Const.DevPageSize * 20];
            else
                buff = new byte[Const.DevPageSize * 20];
            Bin bin = new Bin();
            // ReadEEPROM fills shieldRec and receives buff by reference; the module parsing below
            // reads from buff.
            t_shieldModule[] m = bin.ReadEEPROM(ref shieldRec, ref buff);
            if (m == null)
            {
                ShieldModulesInit();
                nb2log.Log.Put("Shield module not found");
                return;
            }
            if ((shieldRec.Model == (uint)ble.Production.Model) && (shieldRec.SerialNumber == ble.Production.SerialNumber))
            {
                // At most 20 modules are kept, matching the shieldModules array.
                shieldRec.ModulesCount = Math.Min(shieldRec.ModulesCount, (byte)20);
                if (shieldRec.ModulesCount > 0)
                {
                    // The verified data is the record without its 64-byte signature, followed by
                    // each module in fixed-size struct form; modules are stored in variable-length
                    // form, so they are rebuilt before verification.
                    byte[] test = new byte[Marshal.SizeOf(typeof(t_shieldRec)) - Marshal.SizeOf(typeof(byte)) * 64 + Marshal.SizeOf(typeof(t_shieldModule))*20];
                    Array.Copy(buff, 0, test, 0, Marshal.SizeOf(typeof(t_shieldRec)) - Marshal.SizeOf(typeof(byte)) * 64);
                    int index = Marshal.SizeOf(typeof(t_shieldRec));
                    for (int i = 0; i < shieldRec.ModulesCount; i++)
                    {
                        // Each stored module is a length byte, that many name bytes, an 8-byte
                        // date and a 32-byte code, read one after another from just past the
                        // record header.
                        shieldModules[i].NameLen = Math.Min(buff[index], (byte)255);
                        index++;
                        Array.Copy(buff, index, shieldModules[i].Name, 0, shieldModules[i].NameLen);
                        index += shieldModules[i].NameLen;

                        shieldModules[i].Date = BitConverter.ToDouble(buff, index);
                        index += sizeof(double);

                        Array.Copy(buff, index, shieldModules[i].SwCode, 0, 32);
                        index += 32;

                        byte[] tmp = elririo.Utils.StructureToByteArray(shieldModules[i]);
                        Array.Copy(tmp, 0, test, Marshal.SizeOf(typeof(t_shieldRec)) - Marshal.SizeOf(typeof(byte)) * 64 + Marshal.SizeOf(typeof(t_shieldModule)) * i, Marshal.SizeOf(typeof(t_shieldModule)));
                    }
                    // Only the header and ModulesCount module structs are verified; on failure the
                    // modules are cleared so nb2ModuleAllowed finds nothing.
                    if (Crypt.ShieldVerify(test, Marshal.SizeOf(typeof(t_shieldRec)) - Marshal.SizeOf(typeof(byte)) * 64 + Marshal.SizeOf(typeof(t_shieldModule)) * shieldRec.ModulesCount, shieldRec.Sign, shieldRec.Sign.Length))
                    {
                        nb2log.Log.Put("ShieldVerify ok");
                    }
                    else
                    {
                        ShieldModulesInit();
                        nb2log.Log.Put("ShieldVerify fail");
                    }
                }
                else
                {
                    // With zero modules nothing is verified, and the loaded record is left in
                    // place.
                    nb2log.Log.Put("LoadProtEEPROM fail");
                    return;
                }
            }
            else
            {
                ShieldModulesInit();
                nb2log.Log.Put("Model or SerialNumber not equal");
                return;
            }
            nb2log.Log.Put("LoadProtEEPROM ok");
        }
    }
}
