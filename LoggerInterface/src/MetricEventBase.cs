/*
 * Metric event with a name and value; its dimension and annotation maps can only be set, and are
 * read back as JSON strings through Dimensions and Annotations.
 */
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace LoggerInterface
{
public abstract class MetricEventBase : EventBase
{
    public string MetricName { get; set; }
    public long MetricValue { get; set; }

    public string Dimensions
    {
        get
        {
            return DumpDimensions(this.DimensionsMap);
        }
    }

    public string Annotations
    {
        get
        {
            return DumpDimensions(this.AnnotationsMap);
        }
    }

    public OrderedDictionary DimensionsMap { private get; set; }
    public OrderedDictionary AnnotationsMap { private get; set; }

    /// <summary>
    /// A null map yields an empty string rather than JSON null, and OrderedDictionary keys
    /// serialize in insertion order.
    /// </summary>
    public static string DumpDimensions(OrderedDictionary collection)
    {
        if (collection == null)
        {
            return string.Empty;
        }

        return JsonConvert.SerializeObject(collection);
    }
}
}
