using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UniLib.DataDef;

namespace UniLib.Common
{
    /// <summary>
    /// The contract that every module of the control system implements.
    /// </summary>
    public interface IModule
    {
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;
        List<IModule> GetChildren();
        DataStruct GetData(string key);
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        ViewState GetMtdView();
        string GetName();
        ModuleState GetState();
        string GetVersion();
        bool Init(string sysCfg, string usrCfg);
        void Run();
        bool SetDataRange(string key, double Min, double Max);
        void SetModules(List<IModule> modules);
        bool SetMtdValue(MtdValue value);
        void SetRunState(RUNState state);
    }

    /// <summary>
    /// The system control that the loading program hands to each module.
    /// </summary>
    public interface ISysCtrl
    {
        void Stop();
    }

    public static class ModuleDef
    {
        public delegate void DataChangedFunc(List<DataStruct> data);
        public delegate void ModuleStateFunc(IModule module);
    }

    /// <summary>
    /// Reads and writes settings as XML files.
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// Reads a value from an XML file. The flag is taken from callers and changes nothing.
        /// </summary>
        public static T XmlRead<T>(string path, bool flag)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void XmlWrite<T>(string path, T value)
        {
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }

    /// <summary>
    /// An error that is now active.
    /// </summary>
    public class ErrorStatus
    {
        public ErrorCfg Cfg;
    }

    /// <summary>
    /// Holds the errors that are active in the system.
    /// </summary>
    public class ErrorHandler
    {
        static readonly ErrorHandler instance = new ErrorHandler();

        public static ErrorHandler GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Replaced, not changed, on each update, so that readers can enumerate it at any time.
        /// </summary>
        public List<ErrorStatus> Status { get; private set; } = new List<ErrorStatus>();

        public void UpdateError(uint moduleId, uint errorId, bool active)
        {
            lock (instance)
            {
                List<ErrorStatus> status = Status.Where(x => x.Cfg.ModuleId != moduleId || x.Cfg.ErrorId != errorId).ToList();
                if (active)
                {
                    status.Add(new ErrorStatus() { Cfg = new ErrorCfg() { ModuleId = moduleId, ErrorId = errorId } });
                }
                Status = status;
            }
        }
    }

    /// <summary>
    /// Loads saved methods from Mtd/&lt;name&gt;.xml under the working directory and applies them.
    /// </summary>
    public class MtdInterface
    {
        static readonly MtdInterface instance = new MtdInterface();

        public static MtdInterface GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The method now applied: an empty one until a method is applied.
        /// </summary>
        public MtdValues CurMtd { get; private set; } = new MtdValues();

        public MtdValues LoadFromName(string name, bool flag)
        {
            MtdValues values = mConfig.XmlRead<MtdValues>(Path.Combine("Mtd", name + ".xml"), flag);
            values.Name = name;
            return values;
        }

        public void Apply(MtdValues values)
        {
            CurMtd = values;
        }
    }
}
