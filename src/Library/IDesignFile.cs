/*
 * Base record linking a stored file to its design by URN and checksum.
 */
using System;

namespace OpenSplash.Library
{
    interface IDesignFile
    {
		Guid DesignID { get; set; }
        string URN { get; set; }
        string Checksum { get; set; }
    }
}
