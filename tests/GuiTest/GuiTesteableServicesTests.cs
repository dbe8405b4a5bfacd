/*
 * Checks the static GuiTesteableServices registry: a second InitForWorkspaceWindow call keeps the
 * handler and window of the first, while each GetTesteableSwitcher call goes back to the
 * registered handler, which counts calls and returns a new window each time.
 */
using GuiTest.Interfaces.Plastic;
using Xunit;

namespace Codice.Tests.GuiTest
{
    public class GuiTesteableServicesTests
    {
        class WindowHandler : ITesteableWindowHandler
        {
            /// <summary>
            /// Counts GetTesteableSwitcher calls, so the test can tell a fresh request from a kept
            /// result.
            /// </summary>
            internal int SwitcherCalls;

            public ITesteableSwitcherWindow GetTesteableSwitcher()
            {
                SwitcherCalls++;
                return new SwitcherWindow();
            }
        }

        class SwitcherWindow : ITesteableSwitcherWindow { }

        class WorkspaceWindow : ITesteableWorkspaceWindow { }

        [Fact]
        public void FirstInitWinsAndSwitcherIsAskedOfTheHandlerEachTime()
        {
            WindowHandler handler = new WindowHandler();
            WorkspaceWindow window = new WorkspaceWindow();

            GuiTesteableServices.InitForWorkspaceWindow(handler, null, null, window);
            // The second registration uses new objects, so Assert.Same below fails if it replaced
            // the first.
            GuiTesteableServices.InitForWorkspaceWindow(
                new WindowHandler(), null, null, new WorkspaceWindow());

            Assert.Same(window, GuiTesteableServices.GetTesteablePlastic());
            Assert.Same(handler, GuiTesteableServices.GetTesteableWindowHandler());
            Assert.NotSame(
                GuiTesteableServices.GetTesteableSwitcher(),
                GuiTesteableServices.GetTesteableSwitcher());
            Assert.Equal(2, handler.SwitcherCalls);
        }
    }
}
