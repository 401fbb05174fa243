using System.Windows;

namespace Sydatia.Client;

public partial class App : Application { }
