/*
 * The layout counterpart of LoadedComponent: one LoadAsync call per instance, with parameters
 * already set.
 */
using Microsoft.AspNetCore.Components;

namespace Torlefen.Server.Components;

public abstract class LoadedLayout : LayoutComponentBase
{
    private bool _loaded;

    public override async Task SetParametersAsync(ParameterView parameters)
    {
        parameters.SetParameterProperties(this);
        if (!_loaded)
        {
            // Flagged before the await, so a re-entrant parameter update cannot reload.
            _loaded = true;
            await LoadAsync().ConfigureAwait(true);
        }
        // Empty keeps the assigned properties while the base lifecycle renders.
        await base.SetParametersAsync(ParameterView.Empty).ConfigureAwait(true);
    }

    protected abstract Task LoadAsync();
}
