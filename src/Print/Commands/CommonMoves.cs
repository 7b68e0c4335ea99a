namespace DallaNo.Print.Commands
{
}
