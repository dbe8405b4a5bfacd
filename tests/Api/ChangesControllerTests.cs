/*
 * Checks how ChangesController.Get handles its comma-separated types before the call goes to the
 * API. The API is a DispatchProxy that records the arguments of its last call and returns null, so
 * the test sees whether the call was made and with what.
 */
using System.Collections.Generic;
using System.Reflection;

using Microsoft.AspNetCore.Mvc;
using Xunit;

using Codice.Client.Api;
using Codice.Client.Api.Controllers;
using Codice.Client.Api.Model;

namespace Codice.Tests.Api
{
    /// <summary>
    /// GET api/v1/wkspaces/{wkName}/changes?types=... : the change types are checked before the
    /// workspace is asked for its pending changes.
    /// </summary>
    public class ChangesControllerTests
    {
        [Fact]
        public void TypesAreLowerCasedAndAnUnknownTypeIsABadRequest()
        {
            IBaseCommandsApi api = DispatchProxy.Create<IBaseCommandsApi, RecordingApi>();
            RecordingApi recorder = (RecordingApi)(object)api;
            ChangesController controller = new ChangesController(api);

            // The whole string is trimmed and lowercased before it is split, so " Added,MOVED "
            // gives "added" and "moved". The proxy's null answer still reaches the test as an
            // empty list.
            List<ApiChange> changes = controller.Get("wk", " Added,MOVED ").Value;

            Assert.Empty(changes);
            Assert.Equal(new object[] { "wk", new[] { "added", "moved" } }, recorder.LastArgs);

            recorder.LastArgs = null;
            // The space after the comma stays on the second item, so " moved" is unknown and the
            // message shows two spaces after the colon. LastArgs staying null shows the API was
            // never called.
            JsonResult bad = Assert.IsType<JsonResult>(controller.Get("wk", "added, moved").Result);

            Assert.Equal(400, bad.StatusCode);
            Assert.Equal("Invalid change type:  moved", ((ErrorResponse)bad.Value).Message);
            Assert.Null(recorder.LastArgs);

            // Braces in what the user typed are no format items.
            JsonResult braces = Assert.IsType<JsonResult>(controller.Get("wk", "{0}").Result);
            Assert.Equal(400, braces.StatusCode);
            Assert.Equal("Invalid change type: {0}", ((ErrorResponse)braces.Value).Message);
        }

        public class RecordingApi : DispatchProxy
        {
            public object[] LastArgs;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                LastArgs = args;
                return null;
            }
        }
    }
}
