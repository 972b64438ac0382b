/*
 * Lists the models a user can pick for the AR/KJ comparison: the host document first, then each
 * loaded link. A discipline role is guessed for each, from the host title or from the link name
 * plus its file path. TryAutoAssign picks a default AR and KJ pair from those guesses. The Resolve
 * methods turn a stored choice back into the document, transform or link instance it refers to.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport
{
    internal static class ArKjModelRoleService
    {
        public static List<ArKjModelRef> BuildChoices(Document host, IList<RevitLinkInstance> links)
        {
            List<ArKjModelRef> result = new List<ArKjModelRef>();
            result.Add(new ArKjModelRef { DisplayName = "Текущая модель — " + (host?.Title ?? "Host"), IsHost = true, Role = ArKjVisualAnalysisService.GuessRole(host?.Title) });
            if (links == null)
                return result;
            foreach (RevitLinkInstance link in links)
            {
                // Links whose document is not loaded are not offered.
                if (link == null || link.GetLinkDocument() == null)
                    continue;
                string path = "";
                // The link file path is used only in the role guess. If reading it fails, the path
                // stays empty.
                try
                {
                    if (host.GetElement(link.GetTypeId()) is RevitLinkType type)
                    {
                        ExternalFileReference reference = type.GetExternalFileReference();
                        if (reference != null)
                            path = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath());
                    }
                }
                catch { }
                result.Add(new ArKjModelRef
                {
                    DisplayName = link.Name,
                    IsHost = false,
                    LinkInstanceId = RevitElementId.RawInt(link.Id),
                    Role = ArKjVisualAnalysisService.GuessRole((link.Name ?? "") + " " + path)
                });
            }
            return result;
        }

        public static bool TryAutoAssign(IList<ArKjModelRef> models, out ArKjModelRef ar, out ArKjModelRef kj)
        {
            ar = null;
            kj = null;
            if (models == null)
                return false;
            // The first model guessed as Architecture and the first guessed as Structure are
            // taken. Assignment fails when either role is missing or when both picks are the same
            // model.
            foreach (ArKjModelRef model in models)
            {
                if (model.Role == ArKjDisciplineRole.Architecture && ar == null) ar = model;
                if (model.Role == ArKjDisciplineRole.Structure && kj == null) kj = model;
            }
            return ar != null && kj != null && !SameModel(ar, kj);
        }

        public static bool SameModel(ArKjModelRef a, ArKjModelRef b)
        {
            if (a == null || b == null) return false;
            // All host references count as one model. Two links are the same only when their
            // stored instance ids match.
            if (a.IsHost && b.IsHost) return true;
            return !a.IsHost && !b.IsHost && a.LinkInstanceId == b.LinkInstanceId;
        }

        public static Document ResolveDocument(Document host, ArKjModelRef model)
        {
            if (model == null || model.IsHost)
                return host;
            // Returns null when the stored id no longer resolves to a link instance.
            // ResolveTransform falls back to identity in that case instead.
            return host.GetElement(RevitElementId.FromLong(model.LinkInstanceId)) is RevitLinkInstance link
                ? link.GetLinkDocument()
                : null;
        }

        public static Transform ResolveTransform(Document host, ArKjModelRef model)
        {
            if (model == null || model.IsHost)
                return Transform.Identity;
            // The link's total transform maps its coordinates into the host's.
            return host.GetElement(RevitElementId.FromLong(model.LinkInstanceId)) is RevitLinkInstance link
                ? link.GetTotalTransform() ?? Transform.Identity
                : Transform.Identity;
        }

        public static RevitLinkInstance ResolveLink(Document host, ArKjModelRef model)
        {
            if (model == null || model.IsHost)
                return null;
            return host.GetElement(RevitElementId.FromLong(model.LinkInstanceId)) as RevitLinkInstance;
        }
    }
}
