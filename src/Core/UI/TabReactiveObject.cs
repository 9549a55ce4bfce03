/*
 * Base of the view models shown as tabs: the Title is the tab's header.
 */
using ReactiveUI;

namespace Sytaro.Core.UI
{
    public class TabReactiveObject : ReactiveObject
    {
        private string _title;

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }
    }
}
