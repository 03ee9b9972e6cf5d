namespace UniLib.DataDef
{
    /// <summary>
    /// One named value that a module publishes.
    /// </summary>
    public class DataStruct
    {
        public string Name;
        public double Value;
        public double Set;
        public DataState State;
    }

    public enum DataState
    {
        Disabled,
    }

    /// <summary>
    /// An error that a module can raise.
    /// </summary>
    public class ErrorCfg
    {
        public uint ModuleId;
        public uint ErrorId;
        public ErrorType Type;
        public string Desc;
    }

    public enum ErrorType
    {
        A,
    }

    public enum ModuleId
    {
        Out,
    }

    public enum OutModuleErorr
    {
        H2OverMax,
    }

    public enum ModuleState
    {
        Ready,
    }

    public enum RUNState
    {
    }

    public class MtdItem
    {
    }

    public class MtdValue
    {
    }

    /// <summary>
    /// A saved method of the system, known by its name.
    /// </summary>
    public class MtdValues
    {
        public string Name;
    }

    public class ViewState
    {
    }
}
