/*
 * ProcessFile deserializes its response into this; both collections start empty, so fields missing
 * from the response leave them empty, not null.
 */
using System;
using System.Collections.Generic;

namespace CaldeNor.ViewModels
{
    public class FileProcessViewModel
    {
        public IEnumerable<Guid> PlatformJobIds { get; set; } = new List<Guid>();

        public IDictionary<string, ImportFileResult> FileResults { get; set; } = new Dictionary<string, ImportFileResult>();

        public bool IsPipelineTriggered { get; set; }
    }
}
