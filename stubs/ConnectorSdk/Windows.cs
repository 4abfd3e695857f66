// Stand-in for the connector SDK's dialog contracts and for System.Windows.Window, which the
// connector registers its dialogs as; off Windows no dialog is shown, so these hold nothing.
namespace System.Windows
{
    public class Window { }
}

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public interface IPropertiesEditingAdapter { }

    public class DefaultPropertiesEditingAdapter : IPropertiesEditingAdapter { }

    public interface IEditRequestHandler { }

    public class DefaultEditRequestHandler : IEditRequestHandler { }

    public interface IEditorController { }

    public class DefaultEditorController : IEditorController { }
}

namespace Garvovex.Connectors.SDK.Common.Windows.Connection
{
    public interface IConnectionDialogViewModel { }
}

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    public class SelectBuilderDialog : System.Windows.Window { }
}
