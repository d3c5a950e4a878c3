/*
 * Loads the window markup and binds each named control to a field; Find throws when a name is
 * missing, so later code can use these fields without null checks.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CyriZa.Mac;

public sealed partial class MainWindow
{
    Grid DropArea;
    Grid JobScroll;
    TextBlock HintText;
    TextBlock StatusText;
    TextBlock RuntimeText;
    TextBlock ExecuteTitleText;
    Button AddButton;
    Button ClearButton;
    Button OutputDirButton;
    Button SmartButton;
    Button StrictButton;
    Button ExecuteButton;
    ComboBox AlphaCombo;
    ComboBox QualityCombo;

    void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        DropArea = Find<Grid>("DropArea");
        JobScroll = Find<Grid>("JobScroll");
        HintText = Find<TextBlock>("HintText");
        StatusText = Find<TextBlock>("StatusText");
        RuntimeText = Find<TextBlock>("RuntimeText");
        ExecuteTitleText = Find<TextBlock>("ExecuteTitleText");
        AddButton = Find<Button>("AddButton");
        ClearButton = Find<Button>("ClearButton");
        OutputDirButton = Find<Button>("OutputDirButton");
        SmartButton = Find<Button>("SmartButton");
        StrictButton = Find<Button>("StrictButton");
        ExecuteButton = Find<Button>("ExecuteButton");
        AlphaCombo = Find<ComboBox>("AlphaCombo");
        QualityCombo = Find<ComboBox>("QualityCombo");
    }

    T Find<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException("Missing UI control: " + name);
}
