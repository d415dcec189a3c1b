// Stand-in for the KVM protocol library (the maker's library is not available here):
// mouse glide and switch configurations (kept in the database), previews (there is no video here:
// a blank placeholder image) and the scalable configurations an extender holds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Database;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.Interface;
using Microsoft.EntityFrameworkCore;

namespace KVM.Protocol.Classes.Features
{
    public class ScalableConfiguration
    {
        public int Index { get; set; }
        public string Name { get; set; }
    }

    public class MgsConfigManager
    {
        public MouseGlideSwitchConfiguration GetMGSConfigurationByExtender(IMouseGlideNSwitchExtender extender)
        {
            if (extender is not BaseKvmExtender kvmExtender)
            {
                return null;
            }
            return GetConfigurations().FirstOrDefault(x => x.VirtualMonitors.Any(v => v.ExtenderId == kvmExtender.ExtenderID.Value));
        }

        public List<MouseGlideSwitchConfiguration> GetConfigurations()
        {
            using (var db = new SwitchingManagerContext())
            {
                return db.MouseGlideSwitchConfigurations.Include(x => x.VirtualMonitors).ToList();
            }
        }

        /// <summary>Creates a configuration (no guid) or replaces the one with the guid; null when that is not found</summary>
        public MouseGlideSwitchConfiguration SaveConfiguration(Guid? guid, string name, List<VirtualMonitor> virtualMonitors)
        {
            using (var db = new SwitchingManagerContext())
            {
                var configuration = guid == null ? new MouseGlideSwitchConfiguration { Guid = Guid.NewGuid() }
                    : db.MouseGlideSwitchConfigurations.Include(x => x.VirtualMonitors).FirstOrDefault(x => x.Guid == guid);
                if (configuration == null)
                {
                    return null;
                }
                if (guid == null)
                {
                    db.MouseGlideSwitchConfigurations.Add(configuration);
                }
                configuration.Name = name;
                db.VirtualMonitors.RemoveRange(configuration.VirtualMonitors);
                configuration.VirtualMonitors = virtualMonitors;
                db.SaveChanges();
                return configuration;
            }
        }

        public bool DeleteConfiguration(Guid guid)
        {
            using (var db = new SwitchingManagerContext())
            {
                var configuration = db.MouseGlideSwitchConfigurations.Include(x => x.VirtualMonitors).FirstOrDefault(x => x.Guid == guid);
                if (configuration == null)
                {
                    return false;
                }
                db.VirtualMonitors.RemoveRange(configuration.VirtualMonitors);
                db.MouseGlideSwitchConfigurations.Remove(configuration);
                db.SaveChanges();
                return true;
            }
        }
    }

    public class PreviewManager
    {
        private const int FullWidth = 192;
        private const int FullHeight = 108;
        private readonly ConcurrentDictionary<ulong, byte[]> previews = new ConcurrentDictionary<ulong, byte[]>();

        /// <summary>Asks the extender for a preview, in percent of the placeholder's full size</summary>
        public void RequestPreview(BaseKvmExtender extender, uint scalefactor)
        {
            int width = Math.Max(1, (int)(FullWidth * scalefactor / 100));
            int height = Math.Max(1, (int)(FullHeight * scalefactor / 100));
            previews[extender.ExtenderID.Value] = BlankBitmap(width, height);
        }

        public byte[] BitmapByteArray(ExtenderId extenderId, bool remove)
        {
            previews.TryGetValue(extenderId.Value, out byte[] preview);
            if (remove)
            {
                previews.TryRemove(extenderId.Value, out _);
            }
            return preview;
        }

        private static byte[] BlankBitmap(int width, int height)
        {
            int rowSize = (width * 3 + 3) / 4 * 4;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(54 + rowSize * height);
                writer.Write(0);
                writer.Write(54);
                writer.Write(40);
                writer.Write(width);
                writer.Write(height);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(rowSize * height);
                writer.Write(2835);
                writer.Write(2835);
                writer.Write(0L);
                writer.Write(new byte[rowSize * height]);
                return stream.ToArray();
            }
        }
    }
}
