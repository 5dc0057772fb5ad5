/*
 * Enums for number display (decimal or hex) and ordering (auto, value or name).
 */
namespace Reflector.PowerCommands.Configuration
{
    public enum NumericFormat
    {
        Decimal,
        Hexidecimal
    }

    public enum OrderType
    {
        Auto,
        Value,
        Name
    }
}
