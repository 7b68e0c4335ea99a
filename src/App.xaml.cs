using System.Windows;

namespace DallaNo
{
	public partial class App: Application
	{
	}
}
