/*
 * Classifies a profile as unknown, built-in, modified built-in, or user.
 */
namespace DallaNo.ViewModels
{
    enum eProfileKind
    {
        Unknown, Builtin, BuiltinModified, User
    }
}
