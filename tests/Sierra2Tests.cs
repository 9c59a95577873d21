using System.Collections.Generic;
using Sierra2.Shared;
using Sierra2.Shared.UI;
using Xunit;

namespace BelmeVo.Tests
{
    // Sierra2's WPF types cannot load under Mono; these are the parts that do.
    public class Sierra2Tests
    {
        private class Window : IHandle<OpenConfigEvent>, IHandle<CloseAppEvent>
        {
            public readonly List<object> Got = new List<object>();
            public void Handle(OpenConfigEvent message) { Got.Add(message); }
            public void Handle(CloseAppEvent message) { Got.Add(message); }
        }

        [Fact]
        public void EventAggregatorDeliversAndHoldsBack()
        {
            var aggregator = new EventAggregator();
            var window = new Window();
            aggregator.Subscribe(window);
            aggregator.Subscribe(new object());
            var open = new OpenConfigEvent { IsOpen = true };
            aggregator.Publish(open);
            aggregator.Publish(new RefreshUIEvent());
            Assert.Equal(new object[] { open }, window.Got);

            var close = new CloseAppEvent { IsClose = true };
            EventAggregator.SuppressEvents(() =>
            {
                EventAggregator.SuppressEvents(() => aggregator.Publish(close));
                Assert.Single(window.Got);
            });
            Assert.Equal(new object[] { open, close }, window.Got);
        }

        [Fact]
        public void ProfileNamesAreCleaned()
        {
            Assert.Equal("My Profile-1_a", Profiles.CleanName("  My Pro\\file-1_a?* "));
            Assert.Equal("", Profiles.CleanName(null));
        }
    }
}
