/*
 * Declares read-only contracts: a log context hands out a schema context whose string getters
 * supply resource identifiers, an object name and a location.
 */
using Newtonsoft.Json;

namespace LoggerInterface
{
    public interface IShoeboxLogContext
    {
        IShoeboxSchemaContext ShoeboxProperties { get; }
    }

    public interface IShoeboxSchemaContext
    {
        string VaultResourceArmId { get;  }
        string AffectedResourceArmId { get; } 
        string AffectedObjectFriendlyName { get; }
        string AffectedObjectId { get; }
        string ResourceLocation { get; }
    }
}
