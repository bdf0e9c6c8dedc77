using System.Windows;

// Themes/Generic.xaml of this assembly holds the default styles of FaxWindow and SwitchButton.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
