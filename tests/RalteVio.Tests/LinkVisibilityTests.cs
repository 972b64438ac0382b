/*
 * Tests the link-visibility feature against an in-memory Revit model. The constructor builds a
 * host project with one plan and one section and makes it the active document. The Link helper
 * adds loaded links, and RunHider drives the hider until it ends. Each fact runs from the
 * service's Collect methods through to what the views hide. XDG_CONFIG_HOME points at a
 * per-instance temporary folder, so the settings store works there, and Dispose removes that
 * folder.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Видимость связей» below its window: the views, links and categories as the window lists them, the
// jobs the command builds from what is ticked, and the hider working through Idling as Revit raises it
// (the test plays Revit: it raises Idling and runs what was posted). Its closing notice is a WPF window,
// which can't open here: the hider reaching for it is the sign that it is done.
public sealed class LinkVisibilityTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each fact, so each test gets a fresh folder and the
    /// settings store starts empty.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-linkvis-").FullName;
    private readonly UIControlledApplication _ui = new UIControlledApplication(new Application("2025"));
    private readonly Document _host;
    private readonly ViewPlan _plan;
    private readonly ViewSection _section;

    public LinkVisibilityTests()
    {
        // This is a process-wide variable, set before any settings load so the store resolves its
        // file under _dir.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        _host = _ui.Session.Application.NewProjectDocument("");
        // The plan is added before the section, yet CollectViews lists the section first when it
        // is passed as the current view.
        _plan = _host.Add(new ViewPlan { Name = "План 1 этажа" });
        _section = _host.Add(new ViewSection { Name = "Разрез 1" });
        // Code that reaches the model through _ui.Session needs an active UI document, so the host
        // is made active here.
        _ui.Session.ActiveUIDocument = new UIDocument(_host);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A loaded link placed once, holding the elements of the given categories.</summary>
    private (RevitLinkInstance Link, List<Element> Elements) Link(string name, params BuiltInCategory[] categories)
    {
        // Each link gets its own linked document, and its elements are added in the order of the
        // categories given, so the returned list lines up with them.
        var linked = _ui.Session.Application.NewProjectDocument("");
        var elements = categories.Select(c => linked.Add(new Element { Category = Category.GetCategory(linked, c) })).ToList();
        // The name sits on the link type, and CollectLinks shows it without the .rvt extension:
        // "АР.rvt" is listed as "АР".
        var type = _host.Add(new RevitLinkType { Name = name });
        var link = _host.Add(new RevitLinkInstance { LinkDocument = linked });
        link.ChangeTypeId(type.Id);
        return (link, elements);
    }

    /// <summary>Starts the hider and raises Idling, running the posted commands after each, until it reports.</summary>
    private void RunHider(List<LinkVisibilityJob> jobs, bool hide)
    {
        LinkVisibilityElementHider.Start(_ui.Session, jobs, hide);
        // The loop is capped at 100 ticks, so a hider that never ends fails the test instead of
        // hanging it.
        for (var tick = 0; tick < 100; tick++)
        {
            try
            {
                // Only these three exception types count as the finish; any other exception
                // propagates and fails the test.
                _ui.RaiseIdling();
            }
            catch (Exception ex) when (ex is MissingMethodException or TypeLoadException or FileNotFoundException)
            {
                return;
            }
            // Work posted by the Idling handler runs between ticks, so a job split across several
            // ticks keeps moving.
            _ui.Session.RunPostedCommands();
        }
        throw new Xunit.Sdk.XunitException("The hider did not finish.");
    }

    [Fact]
    public void Chosen_categories_of_chosen_links_are_hidden_then_shown_view_by_view()
    {
        // АР holds two walls and then a grid, so the first two elements are exactly the walls that
        // Take(2) picks below.
        var (ar, arElements) = Link("АР.rvt", BuiltInCategory.OST_Walls, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Grids);
        var (kj, _) = Link("КЖ.rvt", BuiltInCategory.OST_Walls);

        var views = LinkVisibilityService.CollectViews(_host, _section);
        Assert.Equal(new[] { "Разрез 1", "План 1 этажа" }, views.Select(v => v.Title));
        Assert.Equal(new[] { "Section", "FloorPlan" }, views.Select(v => v.Kind));
        var links = LinkVisibilityService.CollectLinks(_host, views.Select(v => v.View).ToList());
        Assert.Equal(new[] { "АР", "КЖ" }, links.Select(l => l.Title));
        var categories = LinkVisibilityService.CollectCategories(_host, new[] { links[0].LinkType });
        var walls = categories.Where(c => c.BuiltInId == (long)BuiltInCategory.OST_Walls).ToList();

        // The views are passed plan first, and the jobs keep that order. Each job lists only the
        // two АР walls: КЖ's wall is left out because its type was not chosen, and the grid
        // because it is not a wall.
        var jobs = LinkVisibilityService.CollectJobs(_host, new View[] { _plan, _section }, new[] { links[0].LinkType }, walls, out var reason);
        Assert.Null(reason);
        Assert.Equal(new[] { _plan.Id, _section.Id }, jobs.Select(j => j.ViewId));
        var arWalls = arElements.Take(2).Select(e => e.Id).ToList();
        Assert.All(jobs, j => Assert.Equal(arWalls, j.References.Select(r => r.LinkedElementId)));

        // After hiding, each view hides exactly the two АР walls, hides nothing of КЖ, and the АР
        // instance itself stays visible.
        RunHider(jobs, hide: true);
        foreach (var view in new View[] { _plan, _section })
        {
            Assert.Equal(arWalls, view.GetHiddenLinkElementIds(ar.Id).OrderBy(id => id.Value));
            Assert.Empty(view.GetHiddenLinkElementIds(kj.Id));
            Assert.False(ar.IsHidden(view));
        }

        // Running the same jobs with hide false empties both views' hidden lists and leaves the
        // section out of reveal-hidden mode.
        RunHider(jobs, hide: false);
        Assert.Empty(_plan.GetHiddenLinkElementIds(ar.Id));
        Assert.Empty(_section.GetHiddenLinkElementIds(ar.Id));
        Assert.False(_section.TemporaryViewModes.RevealHiddenElements);
    }

    [Fact]
    public void Jobs_skip_views_that_hide_the_link_and_refuse_with_the_reason_when_nothing_is_chosen()
    {
        var (link, _) = Link("АР.rvt", BuiltInCategory.OST_Walls);
        var linkTypes = new[] { (RevitLinkType)_host.GetElement(link.GetTypeId()) };
        var walls = LinkVisibilityService.CollectCategories(_host, linkTypes)
            .Where(c => c.BuiltInId == (long)BuiltInCategory.OST_Walls).ToList();
        // With the instance hidden in the section, CollectJobs drops that view and keeps only the
        // plan.
        _section.HideElements(new[] { link.Id });

        var jobs = LinkVisibilityService.CollectJobs(_host, new View[] { _plan, _section }, linkTypes, walls, out _);
        Assert.Equal(new[] { _plan.Id }, jobs.Select(j => j.ViewId));

        // An empty category list gives no jobs, and the reason reports the counts: one visible
        // instance, zero elements.
        Assert.Empty(LinkVisibilityService.CollectJobs(_host, new View[] { _plan }, linkTypes, new List<LinkVisibilityCategoryItem>(), out var none));
        Assert.Contains("Видимых экземпляров связи: 1\nЭлементов выбранных категорий в связи: 0", none);
        // A null category list gives the short reason instead of the counts.
        Assert.Empty(LinkVisibilityService.CollectJobs(_host, new View[] { _plan }, linkTypes, null!, out var missing));
        Assert.Equal("нечего менять", missing);
    }

    [Fact]
    public void Settings_store_keeps_the_category_keys_it_saves()
    {
        Assert.Empty(LinkVisibilitySettingsStore.Load().CategoryKeys);
        LinkVisibilitySettingsStore.Save(new LinkVisibilitySettings { CategoryKeys = { "BIC:-2000220", "NAME:план.dwg" } });
        Assert.Equal(new[] { "BIC:-2000220", "NAME:план.dwg" }, LinkVisibilitySettingsStore.Load().CategoryKeys);
        // A second save replaces the stored keys rather than adding to them.
        LinkVisibilitySettingsStore.Save(new LinkVisibilitySettings { CategoryKeys = { "BIC:-2000240" } });
        Assert.Equal(new[] { "BIC:-2000240" }, LinkVisibilitySettingsStore.Load().CategoryKeys);
    }
}
