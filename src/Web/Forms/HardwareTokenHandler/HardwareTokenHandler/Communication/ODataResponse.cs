/*
 * Holds the single result from an OData JSON body's value property.
 */
namespace HardwareTokenHandler
{
    internal class ODataResponse<T>
    {
        public T Value { get; set; }
    }
}
