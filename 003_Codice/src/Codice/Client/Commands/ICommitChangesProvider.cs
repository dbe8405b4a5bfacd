/*
 * Contract that builds the change list for a commit from status and moved-matching options, and
 * hands out fixed options plus caption and checked-state providers.
 */
using System.Collections;

namespace Codice.Client.Commands
{
    public interface ICommitChangesProvider
    {
        IList BuildChanges(WorkspaceStatusOptions options, MovedMatchingOptions matchingOptions);
        WorkspaceStatusOptions GetFixedOptions();

        IViewCaptionProvider GetCaptionProvider();

        IChangeTypeCheckValueProvider GetChangeTypeCheckValueProvider();
    }
}
