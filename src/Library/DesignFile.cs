/*
 * Holds a design file's ID, URN, checksum and byte length; LengthMb truncates, so 1,572,864 bytes
 * give 1.
 */
using System;
using OpenSplash.Common;

namespace OpenSplash.Library
{
   internal class DesignFile : IDesignFile
   {
      public Guid DesignID { get; set; }

      public string URN { get; set; }

      public string Checksum { get; set; }

      public int Length { get; set; }

      public int LengthMb { get { return (this.Length / 1024 / 1024); } }
   }
}
