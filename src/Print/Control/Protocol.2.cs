using DallaNo.Print.Commands;
using xmlconf=DallaNo.XmlConfig;

namespace DallaNo.Print.Control
{
}
