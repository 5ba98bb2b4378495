/*
 * Exercises UpdateProvider's prerequisite handling and its OS-version filter on small hand-built
 * update graphs, all sharing the product id P.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;

using Xunit;

namespace PushLib.Tests
{
    public class UpdateProviderTests
    {
        private static Update Make(String id, params Update[] prerequisites)
        {
            Update update = new Update { UpdateId = id, Name = "Update " + id, ProductId = "P" };
            update.Prerequisites.AddRange(prerequisites);
            return update;
        }

        /// <summary>
        /// Fails the test unless ProcessPrerequisiteUpdates throws an ErrorException, and returns
        /// that exception's error number.
        /// </summary>
        private static Int32 ErrorOf(params Update[] updates)
        {
            return Assert.Throws<ErrorException>(() => UpdateProvider.ProcessPrerequisiteUpdates(updates.ToList())).ErrorNumber;
        }

        [Fact]
        public void PrerequisiteChainsRefuseLoopsMissingPrerequisitesAndClashes()
        {
            Update looping = Make("A", Make("B"));
            // B now lists A again, closing the loop A, B, A.
            looping.Prerequisites[0].Prerequisites.Add(looping);
            Update shared = Make("S");
            // S is reached twice, through D and through E. That is shared ancestry rather than a
            // loop, so the list must come back as the same instance.
            List<Update> diamond = new List<Update> { Make("D", shared, Make("E", shared)), shared };

            Assert.Equal((Int32)PushErrors.PushErrorInRecursiveSearch, ErrorOf(looping));
            Assert.Equal((Int32)PushErrors.PushPrereqException, ErrorOf(Make("C", (Update)null)));
            // Two updates share the id F but differ in name.
            Assert.Equal((Int32)PushErrors.PushClash, ErrorOf(Make("F"), new Update { UpdateId = "F", Name = "Another", ProductId = "P" }));
            Assert.Same(diamond, UpdateProvider.ProcessPrerequisiteUpdates(diamond));
        }

        [Fact]
        public void PrerequisitesStandOnceBeforeTheirUpdatesWithTheirIds()
        {
            Update c = Make("C");
            Update b = Make("B", c);
            Update a = Make("A", b, c);

            // The second C is a separate object with c's id. The result holds C only once, ahead
            // of B, which stands ahead of A.
            List<Update> result = UpdateProvider.AddPrerequisites(new List<Update> { a, Make("C") });

            Assert.Equal(new[] { "C", "B", "A" }, result.Select(update => update.UpdateId));
            Assert.Equal(new[] { true, true, false }, result.Select(update => update.IsPrerequisite));
            // The ids follow the order of each update's Prerequisites list.
            Assert.Equal(new[] { "B", "C" }, a.PrerequisitesId);
            Assert.Equal(new[] { "C" }, b.PrerequisitesId);
        }

        [Fact]
        public void OnlyUpdatesForThisOperatingSystemVersionAreKept()
        {
            Version version = Environment.OSVersion.Version;
            Update any = Make("Any");
            Update current = Make("Current");
            current.MinimumOSVersion = version.ToString();
            Update newer = Make("Newer");
            // One major version above the running system, so only the update with no minimum and
            // the one equal to the current version are kept.
            newer.MinimumOSVersion = new Version(version.Major + 1, 0).ToString();

            Assert.Equal(new[] { any, current }, UpdateProvider.collectOSCompatibleUpdates(new List<Update> { any, current, newer }));
        }
    }
}
