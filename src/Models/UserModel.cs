/*
 * Declares an empty internal model class with no members or JSON mappings.
 */
namespace Obrilia.Models;

class UserModel
{
}
