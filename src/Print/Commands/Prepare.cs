using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
}
