namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S2).
internal sealed class OfficialRuntimeClient
{
    public string InstanceName => throw new NotImplementedException();
    public string State => throw new NotImplementedException();
    public string[] ControllerIp => throw new NotImplementedException();
    public uint InputAreaSize => throw new NotImplementedException();
    public string Run() => throw new NotImplementedException();
    public byte[] ReadInput(uint byteOffset, uint byteCount) => throw new NotImplementedException();
    public byte[] ReadOutput(uint byteOffset, uint byteCount) => throw new NotImplementedException();
    public byte[] ReadMemory(uint byteOffset, uint byteCount) => throw new NotImplementedException();
    public int WriteInput(uint byteOffset, byte[] value) => throw new NotImplementedException();
    public int WriteOutput(uint byteOffset, byte[] value) => throw new NotImplementedException();
    public int WriteMemory(uint byteOffset, byte[] value) => throw new NotImplementedException();
    public void SetIp(string ip) => throw new NotImplementedException();
}
