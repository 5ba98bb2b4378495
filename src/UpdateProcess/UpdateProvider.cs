/*
 * Prepares update lists for pushing. ProcessPrerequisiteUpdates walks every prerequisite tree and
 * throws ErrorException on a null entry, a cycle, or a reused UpdateId with another Name or
 * ProductId; it returns its input as is. AddPrerequisites flattens acyclic trees, with each
 * UpdateId once and prerequisites first, while collectOSCompatibleUpdates filters by
 * MinimumOSVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;

namespace Torlalor.UpdateManager.UpdateProcess
{
    public static class UpdateProvider
    {
        public static List<Update> ProcessPrerequisiteUpdates(List<Update> updates)
        {
            Dictionary<String, Update> known = new Dictionary<String, Update>();
            foreach (Update update in updates)
            {
                CheckPrerequisiteChain(update, new List<Update>(), known);
            }
            return updates;
        }

        public static List<Update> collectOSCompatibleUpdates(List<Update> updates)
        {
            // A null or empty version keeps the update; "6.1" keeps it on 6.1.7601, since a
            // missing build ranks lower, and drops it on 6.0.6002.
            return updates.Where(update => String.IsNullOrEmpty(update.MinimumOSVersion) || new Version(update.MinimumOSVersion) <= Environment.OSVersion.Version).ToList();
        }

        public static List<Update> AddPrerequisites(List<Update> updates)
        {
            List<Update> result = new List<Update>();
            foreach (Update update in updates)
            {
                AddWithPrerequisites(update, result);
            }
            return result;
        }

        private static void CheckPrerequisiteChain(Update update, List<Update> chain, Dictionary<String, Update> known)
        {
            if (update == null)
            {
                throw new ErrorException((Int32)PushErrors.PushPrereqException);
            }
            if (chain.Contains(update))
            {
                throw new ErrorException((Int32)PushErrors.PushErrorInRecursiveSearch);
            }

            Update other;
            // A shared prerequisite may appear again under the same id if its Name and ProductId
            // match the last copy recorded.
            if (known.TryGetValue(update.UpdateId, out other) && (other.Name != update.Name || other.ProductId != update.ProductId))
            {
                throw new ErrorException((Int32)PushErrors.PushClash);
            }
            known[update.UpdateId] = update;

            chain.Add(update);
            foreach (Update prerequisite in update.Prerequisites)
            {
                CheckPrerequisiteChain(prerequisite, chain, known);
            }
            // Popping on the way back lets a diamond, where two branches share one prerequisite,
            // pass without counting as a cycle.
            chain.Remove(update);
        }

        private static Update AddWithPrerequisites(Update update, List<Update> result)
        {
            Int32 index = result.IndexOf(update);
            if (index >= 0)
            {
                return result[index];
            }

            foreach (Update prerequisite in update.Prerequisites)
            {
                // With A needing B and input [B, A], B is first added unmarked, then found again
                // through A and marked.
                AddWithPrerequisites(prerequisite, result).IsPrerequisite = true;
                update.PrerequisitesId.Add(prerequisite.UpdateId);
            }
            result.Add(update);
            return update;
        }
    }
}
