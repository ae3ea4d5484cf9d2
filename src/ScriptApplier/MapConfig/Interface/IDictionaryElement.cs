/*
 * Defines a contract with settable Instance and SpName strings and an integer Order.
 */
namespace ScriptApplier.MapConfig.Interface
{
    public interface IDictionaryElement
    {
        string Instance { get; set; }
        string SpName { get; set; }
        int Order { get; set; }

    }
}
