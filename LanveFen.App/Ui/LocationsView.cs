/*
 * Renders the location picker from the model's Setup cell: a title, then either a loading line or
 * one full-width button per location, followed by a retry after a failed load or a note on why the
 * list is empty. Render clears and rebuilds the column on every call, and DisplayHost calls it on
 * each redraw. Choosing a location passes its id and display name to SelectLocation; retry starts
 * LoadLocationsForPickerAsync without awaiting it.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Staff;
using Garvora.UI.Controls;
using LanveFen.Data;
using LanveFen.Strings;

namespace LanveFen.App.Ui;

/// <summary>The location picker: a button a location, a retry after a failed load, or why the list is empty.</summary>
public sealed class LocationsView : UserControl
{
    private readonly DisplayAppModel _model;
    private readonly StackPanel _col = new();

    public LocationsView(DisplayAppModel model)
    {
        _model = model;
        Content = Kit.Centered(_col, 440);
        this.TestId("cd-locations-screen");
    }

    public void Render()
    {
        var ui = _model.Setup.Value;
        _col.Children.Clear();
        _col.Children.Add(Kit.Text(DisplayStrings.LocationsTitle, "Garvora.Text.Headline"));
        // While loading, only the title and the loading text are shown, and nothing below them is
        // drawn.
        if (ui.Step == SetupStep.LoadingLocations)
        {
            _col.Children.Add(Kit.Text(DisplayStrings.Loading, space: 16));
            return;
        }

        // A null location list is treated as empty.
        foreach (var location in ui.Locations ?? [])
        {
            // Each button's test id carries the location id, for example "cd-location-42".
            var choose = Kit.Button(location.DisplayName, false, "cd-location-" + location.Id,
                () => _model.SelectLocation(new LocationChoice(location.Id, location.DisplayName)));
            choose.Margin = new Thickness(0, 8, 0, 0);
            choose.HorizontalAlignment = HorizontalAlignment.Stretch;
            _col.Children.Add(choose);
        }

        // A failed load takes precedence over the empty reason, though any locations in the list
        // still get their buttons above the retry.
        if (ui.LoadFailed)
        {
            _col.Children.Add(Kit.Text(DisplayStrings.LocationsLoadFailed, space: 16));
            // The task is discarded, so the retry completes or fails outside this view; the redraw
            // after Setup changes shows the result.
            var retry = Kit.Button(DisplayStrings.Retry, true, "cd-locations-retry", () => _ = _model.LoadLocationsForPickerAsync());
            retry.Margin = new Thickness(0, 8, 0, 0);
            _col.Children.Add(retry);
        }
        else if (ui.EmptyReason != StaffLocationsEmpty.None)
        {
            _col.Children.Add(Kit.Text(ui.EmptyReason == StaffLocationsEmpty.ReadOnly ? DisplayStrings.LocationsReadOnly : DisplayStrings.LocationsNone, space: 16));
        }
    }
}
