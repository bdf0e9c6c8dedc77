// Stand-in for the Telerik WPF controls the Manager uses (Telerik.Windows.Controls): each hands on to the WPF
// control it derives from; DelegateCommand runs the action it is given.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]

namespace Telerik.Windows.Controls
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers added here are dropped in this stub, so CanExecuteChanged is never raised,
        /// while Telerik's DelegateCommand keeps them and raises the event when its state is
        /// invalidated.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadListBox : ListBox
    {
    }

    public class RadTabControl : TabControl
    {
    }

    public class RadTabItem : TabItem
    {
    }

    public class RadRichTextBox : RichTextBox
    {
    }

    /// <summary>A masked password field: a WPF PasswordBox whose text is the bindable Password.</summary>
    public class RadPasswordBox : ContentControl
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(RadPasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private readonly PasswordBox passwordBox = new PasswordBox();

        public RadPasswordBox()
        {
            Content = passwordBox;
            Focusable = false;
            passwordBox.PasswordChanged += (s, e) => Password = passwordBox.Password;
        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = ((RadPasswordBox)d).passwordBox;
            string password = (string)e.NewValue ?? string.Empty;
            if (box.Password != password)
            {
                box.Password = password;
            }
        }
    }
}
