/*
 * Checks an admin PIN entry against one fixed constant.
 */
namespace TiltTrace.Infrastructure;

public static class AdminAccess
{
    private const string MasterPin = "<MASTER_PIN>";

    /// <summary>
    /// Null or blank input returns false; dashes and spaces are stripped, then compared exactly and
    /// case-sensitively.
    /// </summary>
    public static bool Validate(string input) =>
        !string.IsNullOrWhiteSpace(input) &&
        input.Replace("-", "").Replace(" ", "").Trim() == MasterPin;
}
