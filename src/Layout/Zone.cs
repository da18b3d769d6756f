/*
 * Holds one zone's identity, rectangle, and synchronization and transition settings, which are set
 * through the internal constructors and are read-only to outside code. Equality and hashing use
 * only ZoneID and Bounds, and only between objects of the same runtime type.
 */
using System;
using System.Drawing;
using OpenSplash.ServiceStack;

namespace OpenSplash.Layout
{
   public class Zone : IZone, IEquatable<IZone>
   {
      #region IZone Members

      public Guid ZoneID { get; protected set; }

      public Rectangle Bounds { get; protected set; }

      public bool EnableSynchronization { get; protected set; }

      public Guid? SynchronizationMasterID { get; protected set; }

      public bool EnableTransitions { get; protected set; }

      public int TransitionDurationMs { get; protected set; }

      #endregion

      /// <summary>
      /// Builds the bounds from the four integers and delegates, e.g. (10, 20, 300, 200) gives a
      /// rectangle whose Right is 310 and Bottom 220; no value is range-checked.
      /// </summary>
      internal Zone( Guid zoneId,
                     int x,
                     int y,
                     int width,
                     int height,
                     bool enableSynchronization,
                     Guid? synchronizationMasterID,
                     bool enableTransitions,
                     int transitionDurationMs )
         : this( zoneId, new Rectangle( x, y, width, height ), enableSynchronization, synchronizationMasterID, enableTransitions, transitionDurationMs )
      {
      }

      internal Zone( Guid zoneId,
                     Rectangle bounds,
                     bool enableSynchronization,
                     Guid? synchronizationMasterID,
                     bool enableTransitions,
                     int transitionDurationMs )
      {
         this.ZoneID = zoneId;

         this.Bounds = new Rectangle( bounds.X, bounds.Y, bounds.Width, bounds.Height );

         this.EnableSynchronization = enableSynchronization;

         this.SynchronizationMasterID = synchronizationMasterID;

         this.EnableTransitions = enableTransitions;

         this.TransitionDurationMs = transitionDurationMs;
      }

      public bool Equals( IZone zone )
      {
         if( zone == null )
         {
            return false;
         }

         if( ReferenceEquals( zone, this ) )
         {
            return true;
         }

         // Because runtime types are compared, a subclass instance never equals a plain Zone, even
         // with the same ID and bounds.
         if( zone.GetType() != this.GetType() )
         {
            return false;
         }

         // Synchronization and transition settings are ignored, so zones that differ only in those
         // compare equal.
         return this.ZoneID == zone.ZoneID && this.Bounds == zone.Bounds;
      }

      public override bool Equals( object obj )
      {
         if( obj == null )
         {
            return false;
         }

         IZone another = obj as IZone;
         return another != null && this.Equals( another );
      }

      /// <summary>
      /// Hashes the same two fields that Equals compares, so equal zones always produce equal hash
      /// codes.
      /// </summary>
      public override int GetHashCode()
      {
         return this.ZoneID.GetHashCode() ^ this.Bounds.GetHashCode();
      }
   }
}
