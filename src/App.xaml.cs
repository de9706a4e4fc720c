using System.Windows;

namespace EasyCrop;

public partial class App : Application {
}
