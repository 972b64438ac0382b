/*
 * Model types for changing link visibility: view, link-type and category items share the
 * LinkVisibilityPickItem base, a request carries a Hide flag and a template action, and a result
 * reports counts and notes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    internal sealed class LinkVisibilityViewItem : LinkVisibilityPickItem
    {
        public ElementId ViewId { get; set; }
        public View View { get; set; }
        public bool LinksControlledByTemplate { get; set; }
        public string TemplateName { get; set; }
        public string BrowserPath { get; set; }
        public string Hint { get; set; }
        public string Kind { get; set; }
        public bool IsCurrent { get; set; }
    }

    internal sealed class LinkVisibilityLinkItem : LinkVisibilityPickItem
    {
        public ElementId LinkTypeId { get; set; }
        public RevitLinkType LinkType { get; set; }
        public int InstanceCount { get; set; }
    }

    internal sealed class LinkVisibilityCategoryItem : LinkVisibilityPickItem
    {
        /// <summary>
        /// Category id stored as long next to a StableKey string.
        /// </summary>
        public long BuiltInId { get; set; }
        public string StableKey { get; set; }
        public bool IsAnnotation { get; set; }
        public bool IsCadImport { get; set; }
        /// <summary>
        /// Chooses the group heading text from IsAnnotation alone.
        /// </summary>
        public string GroupTitle => IsAnnotation ? "Аннотации" : "Модель";
    }

    internal sealed class LinkVisibilityRequest
    {
        public bool Hide { get; set; }
        /// <summary>
        /// Defaults to SkipLocked unless the caller sets another action.
        /// </summary>
        public LinkVisibilityTemplateAction TemplateAction { get; set; } = LinkVisibilityTemplateAction.SkipLocked;
    }

    internal sealed class LinkVisibilityResult
    {
        public int ChangedCount { get; set; }
        public int ViewCount { get; set; }
        public int LinkCount { get; set; }
        public int CategoryCount { get; set; }
        /// <summary>
        /// Get-only and created empty, so notes are appended, never replaced.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();
    }
}
