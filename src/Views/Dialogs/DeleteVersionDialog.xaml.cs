/*
 * Confirms deleting a plug-in version and passes Close a code for the user's choice: 0 to cancel,
 * 1 to delete this version, 2 to delete every version with the same tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Speckle.Manager.Views.Windows.Dialogs;

namespace Speckle.Manager.Views.Dialogs
{
    public class DeleteVersionDialog : DialogUserControl
    {
        public DeleteVersionDialog()
        {
            InitializeComponent();
        }

        public DeleteVersionDialog( string version )
        {
            InitializeComponent();
            // The named text block exists only after the markup loads, so InitializeComponent must
            // run first; its placeholder text is replaced here.
            var prompt = this.FindControl<TextBlock>( "prompt" );
            prompt.Text = "Are you sure to permanently delete version: " + version + "?";
        }

        public void Cancel_Click( object sender, RoutedEventArgs e )
        {
            Close( 0 );
        }

        public void Delete_Click( object sender, RoutedEventArgs e )
        {
            Close( 1 );
        }

        public void DeleteAll_Click( object sender, RoutedEventArgs e )
        {
            Close( 2 );
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
