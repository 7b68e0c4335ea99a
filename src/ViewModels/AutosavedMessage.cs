/*
 * An empty class with no fields or members, so only its type carries meaning.
 */
namespace DallaNo.ViewModels
{
	class AutosavedMessage
	{
	}
}
