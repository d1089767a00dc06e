/*
 * Stores string content by name, supporting reads, whole replacement and appends.
 */
using Newtonsoft.Json;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusStateStore
    {
        string Read(string name);
        void Replace(string name, string content);
        void Append(string name, string content);
    }
}
