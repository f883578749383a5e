/*
 * Declares an internal class with no members.
 */
namespace ValraLin.SqlOrm.Internal.Helpers
{
    internal class FileHelper
    {
    }
}
