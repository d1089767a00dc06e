namespace LORVIDEX.Core.OptosLocal
{
    public sealed partial class OptosUploadSizes
    {
        /// <summary>Whether a size is kept for the key.</summary>
        public bool ContainsKey(string key)
        {
            long bytes;
            return TryGet(key, out bytes);
        }
    }
}
