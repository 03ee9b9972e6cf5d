/*
 * Polls a hydrogen gas sensor over Modbus TCP, scales the raw reading, and reacts when it exceeds
 * a configured limit by raising an error and switching to a configured method. Init loads the XML
 * config, or writes the defaults if the file is missing, and wires the equipment callback. Run
 * then connects and starts a background loop. Each cycle ModbusRW fills Buffer, Digits and Unit;
 * on success the callback reaches GetData and then GetGasSensorH2Value, which builds the value and
 * runs the limit check. These equipment fields are written on the polling thread and read by every
 * GetData caller. Init must come before Run, or Run does nothing.
 */
using NModbus;
using NModbus.Serial;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Logger;

namespace UniLib.Modules.GasSensorH2
{
    /// <summary>
    /// Snapshot built by GetGasSensorH2Value: State is text derived from the equipment's last poll
    /// result, H2 is the scaled reading, and Unit is the raw unit register cast to MeasurementUnit.
    /// </summary>
    public class GasSensorH2Value
    {
        public string State { get; set; }
        public double H2 { get; set; }

        public MeasurementUnit Unit { get; set; }
    }

    public class SerialPortCfg
    {
        public bool sava = true;
        public int interval = 5;
        public string portName = "/dev/ttyAMA2";
        public Int32 baudRate = 9600;
        public Int32 dataBits = 8;
        public StopBits stopBits = StopBits.One;
        /// <summary>
        /// Left unassigned, so it takes the enum default, Parity.None.
        /// </summary>
        public Parity parity;
    }

    /// <summary>
    /// Ip and port open the TCP connection, while slaveAddress, startAddress and numberOfPoints
    /// select the registers copied into Buffer.
    /// </summary>
    public class ModbusCfg
    {

        /// <summary>
        /// modbus tcp ip地址
        /// </summary>
        public string Ip = "127.0.0.1";
        /// <summary>
        /// modbus tcp 端口
        /// </summary>
        public int port = 502;
        public string functionCode = "03";
        public byte slaveAddress = 0xFF;
        public ushort startAddress = 0x6001;
        public ushort numberOfPoints = 1;
        /// <summary>
        /// Milliseconds, passed straight to Thread.Sleep at the end of every polling cycle.
        /// </summary>
        public int interval = 5000;
    }
   
    /// <summary>
    /// Persisted to XML through mConfig. H2 is the key name that GetData matches, Max is the
    /// threshold, IsError switches the over-limit handling on, and MethodName is the method loaded
    /// once the limit is exceeded.
    /// </summary>
    public class GasSensorH2Cfg
    {
        public bool enable = true;
        public SerialPortCfg SerialPortCfg = new SerialPortCfg();
        public ModbusCfg ModbusCfg = new ModbusCfg();
        public string H2="氢气浓度";
        public double Max { get; set; } = 10;
        public bool IsError { get; set; }
        public string MethodName { get; set; }
    }
    public class GasSensorH2Equipment
    {
        /// <summary>
        /// Result of the most recent ModbusRW; it keeps its last value while polling is disabled.
        /// </summary>
        public bool State;
        public GasSensorH2Cfg gasSensorH2Cfg=new GasSensorH2Cfg();
        SerialPort serialPort;
        IModbusMaster modbus=null;

        /// <summary>
        /// Stays null until the first fully successful read, and GetGasSensorH2Value returns null
        /// until then.
        /// </summary>
        public ushort[] Buffer;
        /// <summary>
        /// A single delegate assigned by the module; it is invoked on the polling thread.
        /// </summary>
        public Action<GasSensorH2Equipment> DataChanged;

        TcpClient tcpClient;
        /// <summary>
        /// The TcpClient constructor connects synchronously and throws if the host is unreachable;
        /// callers catch this. Each request then waits up to 5000 ms and is retried 3 times, 250 ms
        /// apart.
        /// </summary>
        void CreateMasterTCPNModbus()
        {
            IModbusFactory factory = new ModbusFactory();
            tcpClient = new TcpClient(gasSensorH2Cfg.ModbusCfg.Ip,gasSensorH2Cfg.ModbusCfg.port);
            this.modbus = factory.CreateMaster(tcpClient);
            this.modbus.Transport.ReadTimeout = 5000;
            this.modbus.Transport.Retries = 3;
            this.modbus.Transport.WaitToRetryMilliseconds = 250;
        }

        /// <summary>
        /// Opens the serial port from SerialPortCfg before wrapping it in an RTU master; any
        /// exception propagates to the caller.
        /// </summary>
        void CreateMasterCOMNModbus()
        {
           
            this.serialPort = new SerialPort(gasSensorH2Cfg.SerialPortCfg.portName, gasSensorH2Cfg.SerialPortCfg.baudRate, gasSensorH2Cfg.SerialPortCfg.parity, gasSensorH2Cfg.SerialPortCfg.dataBits, gasSensorH2Cfg.SerialPortCfg.stopBits);
            this.serialPort.Open();
            Log.Error("端口打开成功");

            var adapter = new SerialPortAdapter(this.serialPort);
            IModbusFactory factory = new ModbusFactory();
            this.modbus = factory.CreateRtuMaster(adapter);
            this.modbus.Transport.ReadTimeout = 5000;
            this.modbus.Transport.Retries = 3;
            this.modbus.Transport.WaitToRetryMilliseconds = 250;
        }
        /// <summary>
        /// A connection failure here is only logged, so a missing sensor at start-up does not stop
        /// Run; ModbusRW retries the connection on the next cycle.
        /// </summary>
        public void Initialization()
        {
            try
            {
                if (gasSensorH2Cfg == null)
                {
                    gasSensorH2Cfg = new GasSensorH2Cfg();
                }
                CreateMasterTCPNModbus();
            }
            catch (Exception exp)
            {

                Log.Error(exp.Message + exp.InnerException?.ToString() + exp.StackTrace);
            }

        }

        public int Digits { get; set; }
        public int Unit { get; set; }
        public bool ModbusRW()
        {
            try
            {
                // A null or disconnected client is disposed and replaced before reading, so a lost
                // link is rebuilt on the next cycle.
                if(tcpClient==null || !tcpClient.Connected)
                {
                    tcpClient?.Dispose();
                    CreateMasterTCPNModbus();
                }
                if (modbus != null)
                {
                    // Three separate requests are sent. If a later one fails, Digits and Unit
                    // already hold the new values while Buffer keeps the previous reading.
                    Digits = modbus.ReadHoldingRegisters(gasSensorH2Cfg.ModbusCfg.slaveAddress, 8241, 1)[0];
                    Unit = modbus.ReadHoldingRegisters(gasSensorH2Cfg.ModbusCfg.slaveAddress, 8240, 1)[0];
                    Buffer = modbus.ReadHoldingRegisters(gasSensorH2Cfg.ModbusCfg.slaveAddress, gasSensorH2Cfg.ModbusCfg.startAddress, gasSensorH2Cfg.ModbusCfg.numberOfPoints);
                    return true;

                }
            }
            catch (Exception exp)
            {
                Log.Error(exp.Message + exp.InnerException?.ToString() + exp.StackTrace);
                // This 30 s pause adds to the normal interval. With interval 5000, a failing cycle
                // takes at least 35 s plus the transport timeouts.
                Thread.Sleep(30000);
            }
            return false;
        }

        /// <summary>
        /// The loop never exits, so the returned Task never completes. When enable is false the
        /// read is skipped but the sleep still runs, so re-enabling takes effect on the next cycle
        /// without a restart.
        /// </summary>
        public Task UploadData()
        {

            while (true)
            {
                try
                {
                    if (gasSensorH2Cfg.enable)
                    {
                        State = ModbusRW();
                        if (State && DataChanged != null)
                        {
                            DataChanged.Invoke(this);
                        }
                    }

                }
                catch(Exception ex)
                {
                    // Exceptions thrown by the DataChanged handler land here, and the loop keeps
                    // running.
                    Log.Error(ex);
                }
                Thread.Sleep(gasSensorH2Cfg.ModbusCfg.interval);

            }
        }
    }

    public class GasSensorH2Module : IModule
    {
        public GasSensorH2Equipment gasSensorH2Equipment;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }

        /// <summary>
        /// Returns data only when a reading exists and key equals the configured H2 name; any other
        /// key yields null. Every call runs GetGasSensorH2Value and therefore the over-limit logic
        /// too.
        /// </summary>
        public DataStruct GetData(string key)
        {
            try
            {
                // Set stays NaN and State stays Disabled; only Value is filled in.
                DataStruct data = new DataStruct() { Name = key, Set = double.NaN, State = DataState.Disabled };
                GasSensorH2Value gasSensorH2Value = GetGasSensorH2Value();
                if (gasSensorH2Value != null)
                {
                    if (key == gasSensorH2Equipment.gasSensorH2Cfg.H2)
                    {
                        data.Value = gasSensorH2Value.H2;
                        return data;
                    }

                }
            }
            catch (Exception exp)
            {
                Log.Error(exp);
            }
            return null;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return new List<ErrorCfg>()
            {
                new ErrorCfg(){ModuleId=(uint)ModuleId.Out,ErrorId = (uint) OutModuleErorr.H2OverMax, Type = ErrorType.A, Desc = "Hydrogen Concentration Too High"},
            };
        }
        public List<MtdItem> GetMtdItems()
        {
            return new List<MtdItem>();
        }
        public ViewState GetMtdView()
        {
            return new ViewState();
        }
        public string GetName()
        {
            return "氢气气体检测传感器";
        }

        /// <summary>
        /// Always reports Ready, whatever the connection state.
        /// </summary>
        public ModuleState GetState()
        {
            return ModuleState.Ready;
        }
        public string GetVersion()
        {
            return "V230801001";
        }
        public string _sysCfg = string.Empty;
        /// <summary>
        /// The config path is kept in _sysCfg so that SetCfg can write back to the same file. If
        /// reading the XML throws, false is returned and the equipment callback is left unwired.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                _sysCfg = sysCfg;
                gasSensorH2Equipment = new GasSensorH2Equipment();
                if (File.Exists(sysCfg))
                {
                    gasSensorH2Equipment.gasSensorH2Cfg = mConfig.XmlRead<GasSensorH2Cfg>(sysCfg, false);
                }
                else
                {
                    mConfig.XmlWrite(sysCfg, gasSensorH2Equipment.gasSensorH2Cfg);
                }
                gasSensorH2Equipment.DataChanged = EquipmentDataChanged;
                StateChanged?.Invoke(this);
                return true;
            }
            catch (Exception exp)
            {
                Log.Error(exp.Message + exp.InnerException?.ToString() + exp.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Runs on the polling thread after each successful read; the list is empty when GetData
        /// returns null.
        /// </summary>
        void EquipmentDataChanged(GasSensorH2Equipment sender)
        {
            try
            {
                // When nobody is subscribed the reading is not evaluated, so the over-limit check
                // in GetGasSensorH2Value also runs on GetData calls from outside.
                if (DataChanged == null)
                {
                    return;
                }

                List<DataStruct> data = new List<DataStruct>();
                DataStruct d1 = GetData(sender.gasSensorH2Cfg.H2);
                if (d1 != null)
                {
                    data.Add(d1);
                }
                DataChanged(data);
            }
            catch (Exception exp)
            {
                Log.Error(exp);
            }
        }

        /// <summary>
        /// Returns null before the first successful read or on an exception. When IsError is set
        /// and the value exceeds Max, the code raises H2OverMax once, stops the system twice with a
        /// 200 ms pause, then loads and applies MethodName. In every other case it clears the error
        /// if it is present.
        /// </summary>
        public GasSensorH2Value GetGasSensorH2Value()
        {
            try
            {
                if (gasSensorH2Equipment != null)
                {
                    if (gasSensorH2Equipment.Buffer != null)
                    {
                        GasSensorH2Value value = new GasSensorH2Value();
                        if (gasSensorH2Equipment.State)
                        {
                            value.State = "已连接";
                        }
                        else
                        {
                            value.State = "断开";
                        }
                        // Digits is a power-of-ten divisor. For example, Buffer[0]=1234 with
                        // Digits=2 gives 12.34, which exceeds the default Max of 10; with Digits=0
                        // the value is 1234.
                        value.H2 = gasSensorH2Equipment.Buffer[0] / Math.Pow(10, gasSensorH2Equipment.Digits);
                        // No range check is made, so a register value above 11 becomes an unnamed
                        // MeasurementUnit value.
                        value.Unit = (MeasurementUnit)gasSensorH2Equipment.Unit;
                        if (gasSensorH2Equipment.gasSensorH2Cfg.IsError && value.H2 > gasSensorH2Equipment.gasSensorH2Cfg.Max)
                        {
                            // Once MethodName is the current method, later over-limit polls do
                            // nothing more, and the error stays set until the reading drops.
                            if (MtdInterface.GetInstance().CurMtd.Name != gasSensorH2Equipment.gasSensorH2Cfg.MethodName)
                            {
                                if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == (uint)ModuleId.Out && x.Cfg.ErrorId == (uint) OutModuleErorr.H2OverMax))
                                {
                                    ErrorHandler.GetInstance().UpdateError((uint)ModuleId.Out, (uint) OutModuleErorr.H2OverMax, true);
                                }
                                SysCtrl.Stop();
                                Thread.Sleep(200);
                                SysCtrl.Stop();
                                MtdValues mtdValues = MtdInterface.GetInstance().
                                    LoadFromName(gasSensorH2Equipment.gasSensorH2Cfg.MethodName, true);
                                MtdInterface.GetInstance().Apply(mtdValues);
                            }
                        }
                        else
                        {
                            // Also reached when IsError is false, so turning IsError off clears a
                            // pending H2OverMax on the next evaluation.
                            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == (uint)ModuleId.Out && x.Cfg.ErrorId ==(uint) OutModuleErorr.H2OverMax))
                            {
                                ErrorHandler.GetInstance().UpdateError((uint)ModuleId.Out, (uint) OutModuleErorr.H2OverMax, false);
                            }
                        }
                        return value;
                    }
                }
            }
            catch (Exception exp)
            {
                Log.Error(exp.Message + exp.InnerException?.ToString() + exp.StackTrace);
            }
            return null;
        }
        public void Run()
        {
            try
            {
                if (gasSensorH2Equipment != null)
                {
                    gasSensorH2Equipment.Initialization();
                    // Task.Run picks the Func<Task> overload, and the endless loop runs
                    // synchronously inside it on a thread-pool thread.
                    Task.Run(gasSensorH2Equipment.UploadData);
                }
            }
            catch (Exception exp)
            {
                Log.Error(exp.Message + exp.InnerException?.ToString() + exp.StackTrace);
            }
        }

        /// <summary>
        /// Ranges are not supported here; the call always returns false.
        /// </summary>
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        public bool SetMtdValue(MtdValue value)
        {
            return false;
        }

        public void SetRunState(RUNState state)
        {
        }
        /// <summary>
        /// Returns an empty string before Init.
        /// </summary>
        public string GetPortName()
        {
            if (gasSensorH2Equipment != null)
            {
                return gasSensorH2Equipment.gasSensorH2Cfg.SerialPortCfg.portName;
            }
            return "";
        }
        /// <summary>
        /// 获取串口列表
        /// </summary>
        /// <returns></returns>
        public string[] GetSerialPorts()
        {
            // Returns full paths in /dev whose names start with ttyAMA.
            return System.IO.Directory.GetFiles("/dev", "ttyAMA*");
        }
        /// <summary>
        /// Updates the stored port name and rewrites the XML file; no connection is rebuilt here.
        /// </summary>
        public bool SetCfg(string portName)
        {
            if (gasSensorH2Equipment != null)
            {
                gasSensorH2Equipment.gasSensorH2Cfg.SerialPortCfg.portName = portName;
                mConfig.XmlWrite(_sysCfg, gasSensorH2Equipment.gasSensorH2Cfg);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The polling loop reads enable on every cycle, so the change applies on the next
        /// iteration.
        /// </summary>
        public bool SetCfg(bool enable)
        {
            if (gasSensorH2Equipment != null)
            {
                gasSensorH2Equipment.gasSensorH2Cfg.enable = enable;
                mConfig.XmlWrite(_sysCfg, gasSensorH2Equipment.gasSensorH2Cfg);
                return true;
            }
            return false;
        }

        public bool GetEnable()
        {
            if(gasSensorH2Equipment != null)
            {
                return gasSensorH2Equipment.gasSensorH2Cfg.enable;
            }
            return false;
        }
    }

    /// <summary>
    /// Matched by integer value to the unit register read from address 8240.
    /// </summary>
    public enum MeasurementUnit
    {
        none = 0,
        lel = 1,
        ppm = 2,
        ppb = 3,
        vol = 4,
        umol = 5,
        mg_per_m3 = 6,
        ug_per_m3 = 7,
        celsius = 8,
        percent_rh = 9,
        meter_per_sec = 10,
        kpa = 11,
    }
}
