using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace SyvoTra.Model
{
    /// <summary>
    /// One IP camera of a box, from its cam_list or its discovery list. BitRate is in Kbit/s and
    /// UsedCapacaity in MB; Status is the raw word of the box ("backup", "unauthorized", ...).
    /// </summary>
    public class IPCamDeviceItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String ServerUid { get; set; }
        public String UID { get; set; }
        public String Name { get; set; }
        public String IP { get; set; }
        public String Status { get; set; }
        /// <summary>
        /// Where the box reaches the camera (ONVIF service address), from discovery; sent back when
        /// the camera is added.
        /// </summary>
        public String XAddr { get; set; }
        public Double BitRate { get; set; }
        public Int32 Width { get; set; }
        public Int32 Height { get; set; }
        /// <summary>
        /// 2 is HD; every other value is LD.
        /// </summary>
        public Int32 recordQuality { get; set; }
        public Double recordDays { get; set; }
        public Int64 UsedCapacaity { get; set; }
        /// <summary>
        /// Seconds the box's clock is ahead of UTC.
        /// </summary>
        public Int32 timeOffset { get; set; }
        public Boolean isCamSelected { get; set; }

        /// <summary>
        /// The sidebar row of the selected camera is highlighted.
        /// </summary>
        public Brush BackgroundColor
        {
            get
            {
                if (isCamSelected)
                    return new SolidColorBrush(Color.FromRgb(13, 88, 122));
                return new SolidColorBrush(Colors.Transparent);
            }
        }

        public IPCamDeviceItem()
        {
            ServerUid = "";
            UID = "";
            Name = "";
            IP = "";
            Status = "";
            XAddr = "";
        }

        /// <summary>
        /// A cam_list entry: UID, Name, IP, Status, BitRate, Width, Height, Quality, Days,
        /// UsedCapacity. An entry without a UID gives null.
        /// </summary>
        public static IPCamDeviceItem factory(JObject item, string serverUid, int index, int timeOffset)
        {
            IPCamDeviceItem d = factoryByDiscover(item, serverUid);
            if (d == null)
                return null;
            d.Status = item.GetValue<string>("Status", "");
            d.BitRate = item.GetValue<double>("BitRate", 0);
            d.Width = item.GetValue<int>("Width", 0);
            d.Height = item.GetValue<int>("Height", 0);
            d.recordQuality = item.GetValue<int>("Quality", 0);
            d.recordDays = item.GetValue<double>("Days", 0);
            d.UsedCapacaity = item.GetValue<long>("UsedCapacity", 0);
            d.timeOffset = timeOffset;
            return d;
        }

        /// <summary>
        /// A Devices entry of the discovery list: UID, Name, IP, XAddr. An entry without a UID gives null.
        /// </summary>
        public static IPCamDeviceItem factoryByDiscover(JObject item, string serverUid)
        {
            string uid = item.GetValue<string>("UID", "");
            if (uid == "")
                return null;
            return new IPCamDeviceItem()
            {
                ServerUid = serverUid,
                UID = uid,
                Name = item.GetValue<string>("Name", ""),
                IP = item.GetValue<string>("IP", ""),
                XAddr = item.GetValue<string>("XAddr", "")
            };
        }
    }
}
