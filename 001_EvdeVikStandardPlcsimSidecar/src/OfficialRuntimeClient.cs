/*
 * Drives one runtime instance object purely by reflection. Properties and methods are looked up by
 * name on its runtime type. Each read or write first fetches the named input, output or marker
 * area object and then calls its byte method.
 */
namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>Reflection over one registered runtime IInstance and its I/Q/M IIOAreas.</summary>
internal sealed class OfficialRuntimeClient(object instance)
{
    public string InstanceName => (string)Get(instance, "Name");
    public string State => Get(instance, "OperatingState").ToString()!;
    public string[] ControllerIp => (string[])Get(instance, "ControllerIP");
    /// <summary>
    /// The unboxing cast needs AreaSize to be exactly uint.
    /// </summary>
    public uint InputAreaSize => (uint)Get(Get(instance, "InputArea"), "AreaSize");

    public string Run()
    {
        Call(instance, "Run");
        return State;
    }

    public byte[] ReadInput(uint byteOffset, uint byteCount) => Read("InputArea", byteOffset, byteCount);
    public byte[] ReadOutput(uint byteOffset, uint byteCount) => Read("OutputArea", byteOffset, byteCount);
    public byte[] ReadMemory(uint byteOffset, uint byteCount) => Read("MarkerArea", byteOffset, byteCount);
    public int WriteInput(uint byteOffset, byte[] value) => Write("InputArea", byteOffset, value);
    public int WriteOutput(uint byteOffset, byte[] value) => Write("OutputArea", byteOffset, value);
    public int WriteMemory(uint byteOffset, byte[] value) => Write("MarkerArea", byteOffset, value);

    /// <summary>Sets the address of the CPU's first interface.</summary>
    public void SetIp(string ip) => Call(instance, "SetIPSuite", 0u, ip);

    /// <summary>
    /// kind names the runtime event type: pull or plug (PullOrPlugEvent), fault or return
    /// (RackOrStationFaultEvent).
    /// </summary>
    public void TriggerFault(string kind, ushort hardwareIdentifier)
    {
        var method = instance.GetType().GetMethod(kind is "pull" or "plug" ? "PullOrPlugEvent" : "RackOrStationFaultEvent")!;
        // The kind text is parsed into the enum type of the chosen method's second parameter,
        // ignoring case.
        method.Invoke(instance, [hardwareIdentifier, Enum.Parse(method.GetParameters()[1].ParameterType, kind, ignoreCase: true)]);
    }

    private byte[] Read(string area, uint byteOffset, uint byteCount) => (byte[])Call(Get(instance, area), "ReadBytes", byteOffset, byteCount)!;

    private int Write(string area, uint byteOffset, byte[] value)
    {
        Call(Get(instance, area), "WriteBytes", byteOffset, value);
        // Reports the length of the array passed in, not a count from the runtime.
        return value.Length;
    }

    private static object Get(object target, string property) => target.GetType().GetProperty(property)!.GetValue(target)!;

    /// <summary>
    /// Errors thrown by the runtime arrive wrapped in TargetInvocationException; an absent name
    /// ends in a NullReferenceException from the null-forgiving lookup.
    /// </summary>
    private static object? Call(object target, string method, params object[] arguments) => target.GetType().GetMethod(method)!.Invoke(target, arguments);
}
