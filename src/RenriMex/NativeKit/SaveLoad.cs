namespace RenriMex.NativeKit
{
    /// <summary>What a host hands a mod's loader: whether the save held its data, the version it was saved under, and the data.</summary>
    public sealed class SaveLoad
    {
        public SaveLoad(bool existed, int version, string data) { Existed = existed; Version = version; Data = data; }

        public bool Existed { get; }
        public int Version { get; }
        public string Data { get; }
    }
}
