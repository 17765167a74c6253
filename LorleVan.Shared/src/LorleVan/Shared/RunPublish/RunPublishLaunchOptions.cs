/*
 * Carries the launch choices for a run-and-publish session: target set or new destination, name,
 * project, optional overwrite flag and test ids.
 */
using System;
using System.Collections.Generic;

namespace LorleVan.Shared.RunPublish
{
    public sealed class RunPublishLaunchOptions
    {
        public string ExistingSetId { get; set; }
        public bool CreateDestination { get; set; }
        public string Name { get; set; }
        public string ProjectId { get; set; }
        public bool? OverwriteWebGroups { get; set; }
        public List<Guid> TestIds { get; set; } = new List<Guid>();
    }
}
