using Caliburn.Micro;
using DallaNo.Print;
using System.Windows;

namespace DallaNo.ViewControllers
{
}
