/*
 * Record of an extra file belonging to a design, adding its own ID, name, modified time and
 * external-folder settings.
 */
using System;

namespace OpenSplash.Library
{
    interface IDesignAdditionalFile : IDesignFile
    {
        Guid DesignAdditionalFileID { get; set; }
		string Name { get; set; }
		DateTime LastModifiedOnUtc { get; set; }
		Guid FileID { get; set; }
        bool EnableExternalAdditionalFiles { get; set; }
        string ExternalAdditionalFilesFolderName { get; set; }
    }
}
