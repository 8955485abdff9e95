/*
 * Log page for power-delivery events. Add_RawReport reads each raw report's first four bytes as
 * the event type and the rest as the payload, builds a PDEvent, and appends it to PD_Events along
 * with a matching row in PacketListViewItems, so a row index is also an event index. Selecting a
 * packet fills the detail list with a header row plus one row per data object and shows the raw
 * data. Selecting a detail row expands it into fields. Request messages are decoded against the
 * last Source Capability packet seen.
 */
using TorvevanLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MinoNia
{
    /// <summary>
    /// PDListenerPage.xaml 的交互逻辑
    /// </summary>
    public partial class PDListenerPage : Page
    {

        /// <summary>
        /// One row of the detail list: either the message header or one data object.
        /// </summary>
        public class PacketDetailListViewItem
        {
            public string ObjectNoString { get; set; }
            public string HexDataString { get; set; }
            public string AnalysisString { get; set; }
        }

        /// <summary>
        /// One row of the packet list. The background comes from the event's identifying color.
        /// </summary>
        public class PacketListViewItem
        {
            public string BackgroundColorString { get; set; }
            public string PacketNoString { get; set; }
            public string PacketTypeString { get; set; }
            public string PacketDigestString { get; set; }
            public string VBUSStatusString { get; set; }
            public string TimeString { get; set; }
        }

        /// <summary>
        /// One decoded field of the header or data object selected in the detail list.
        /// </summary>
        public class DataObjectDetailListViewItem
        {
            public string Field { get; set; }
            public string Value { get; set; }
            public string Analysis { get; set; }
        }

        MainPage mainPage;

        /// <summary>
        /// Appended to and cleared together with PacketListViewItems, which keeps both lists
        /// index-aligned.
        /// </summary>
        List<PDEvent> PD_Events = new List<PDEvent>();

        ObservableCollection<PacketDetailListViewItem> PacketDetailListViewItems = new ObservableCollection<PacketDetailListViewItem>();
        ObservableCollection<DataObjectDetailListViewItem> DataObjectDetailListViewItems = new ObservableCollection<DataObjectDetailListViewItem>();
        ObservableCollection<PacketListViewItem> PacketListViewItems = new ObservableCollection<PacketListViewItem>();

        /// <summary>
        /// Latest Source Capability packet, used to interpret Request objects. It is null until one
        /// arrives, and Clear does not reset it.
        /// </summary>
        PDEvent LstSrcCapabilityMsg;

        public PDListenerPage(MainPage main)
        {
            mainPage = main;
            InitializeComponent();
            PacketDetailListView.ItemsSource = PacketDetailListViewItems;
            PacketsListView.ItemsSource = PacketListViewItems;
            DataObjectDetailListView.ItemsSource = DataObjectDetailListViewItems;

        }

        /// <summary>
        /// Returns the chosen path, or null if the dialog is cancelled. Multiselect is on, but
        /// FileName returns only the first selection.
        /// </summary>
        public string SelectFile(string filter)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            string filename = null;
            // Set filter for file extension
            dlg.Multiselect = true;
            dlg.Title = "shit";
            dlg.Filter = filter;

            // Display OpenFileDialog by calling ShowDialog method
            Nullable<bool> result = dlg.ShowDialog();

            // Get the selected file name
            if (result == true)
            {
                filename = dlg.FileName;
            }

            return filename;

        }

        
        public void Add_RawReport(byte[] report)
        {
            PacketListViewItem packetListViewItem= new PacketListViewItem();
            // The number is one-based and computed before the event is added: with 5 events
            // stored, the new row shows "6".
            packetListViewItem.PacketNoString = String.Format("{0}", PD_Events.Count + 1);

            // The report must hold at least the four type bytes. Everything after them is passed
            // to PDEvent.
            PDEventType pdEventType = (PDEventType)TorvevanProtocol.ReadUInt32FromByteArray(report, 0);
            PDEvent pdEvent= new PDEvent(report.Skip(4).ToArray(), pdEventType);

            // Only Packet events can update the capability reference, and this happens before the
            // event is stored.
            if (pdEventType == PDEventType.Packet)
            {
                if(pdEvent.MessageType== PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY)
                {
                    LstSrcCapabilityMsg = pdEvent;
                }
            }
            PD_Events.Add(pdEvent);

            packetListViewItem.TimeString = pdEvent.MessageTime;
            packetListViewItem.VBUSStatusString = pdEvent.BusInfoString;
            // Non-packet events leave PacketTypeString null.
            if (pdEventType == PDEventType.Packet)
            {
                packetListViewItem.PacketDigestString = pdEvent.MessageBrief;
                packetListViewItem.PacketTypeString = pdEvent.MessageTypeString;
                packetListViewItem.BackgroundColorString = pdEvent.MessageIdentifyColor;
            }
            else
            {
                packetListViewItem.PacketDigestString = pdEvent.NonMessageEvent_Brief;
                packetListViewItem.BackgroundColorString = pdEvent.NonMessageEvent_Color;
            }

            PacketListViewItems.Add(packetListViewItem);
            // Keeps the newest row in view as reports arrive.
            PacketsListView.ScrollIntoView(packetListViewItem);
        }

        /// <summary>
        /// Empties every list and the raw text together, which keeps the indexes aligned.
        /// LstSrcCapabilityMsg is kept.
        /// </summary>
        public void Clear()
        {
            PacketListViewItems.Clear();
            PD_Events.Clear();
            PacketDetailListViewItems.Clear();
            DataObjectDetailListViewItems.Clear();
            RawDataTextBox.Clear();
        }

        private void PacketsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The detail list is cleared first, so it stays empty on every early return below.
            PacketDetailListViewItems.Clear();
            if (PacketsListView.SelectedItems.Count < 1)
                return;
            // The packet list index is used directly on PD_Events because the two are appended in
            // step.
            int selectedIndex = PacketsListView.SelectedIndex;
            PacketDetailListViewItem item = new PacketDetailListViewItem();
            PDMessageType messageType = PD_Events[selectedIndex].MessageType;
            int objectNum = PD_Events[selectedIndex].PacketObjectNum;
            // Shows "N/A" and no details for hard resets, non-packet events and extended messages.
            if (!(!PD_Events[selectedIndex].IsHardResetMessage && (PD_Events[selectedIndex].EventType == PDEventType.Packet))
                || PD_Events[selectedIndex].IsExtendedMessage)
            {
                RawDataTextBox.Text = "N/A";
                return;
            }

            // Row 0 is always the header and row k is data object k-1.
            // PacketDetailListView_SelectionChanged relies on this offset.
            item.ObjectNoString = MinoNia.Resources.PDPacketText.PDPacket_MessageHeader;
            // The header is shown as four hex digits, for example "0x1161".
            item.HexDataString = String.Format("0x{0:x4}", PD_Events[selectedIndex].MessageHeader);
            // The resource format gets MessageID as the first argument and the object count as the
            // second. The revision is appended after the formatted text.
            item.AnalysisString = String.Format(MinoNia.Resources.PDPacketText.RollIDxContainingxObjects+" "+PD_Events[selectedIndex].Revision.ToString(), PD_Events[selectedIndex].MessageID, objectNum);
            PacketDetailListViewItems.Add(item);
            for (int i=0;i<objectNum;i++)
            {
                item = new PacketDetailListViewItem();
                UInt32 dataObject = PD_Events[selectedIndex].GetDataObject(i);
                item.ObjectNoString = String.Format(MinoNia.Resources.PDPacketText.Objectx, i + 1);
                // Each data object is shown as eight hex digits.
                item.HexDataString = String.Format("0x{0:x8}", PD_Events[selectedIndex].GetDataObject(i));
                // Message types not listed here leave AnalysisString null.
                switch (messageType)
                {
                    case PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY:
                        item.AnalysisString = PD_Events[selectedIndex].GetPDODescription(dataObject);
                        break;
                    case PDMessageType.PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY:
                        item.AnalysisString = PD_Events[selectedIndex].GetPDODescription(dataObject);
                        break;
                    case PDMessageType.PD_DATA_MESSAGE_TYPE_REQUEST:
                        item.AnalysisString = PD_Events[selectedIndex].GetRDODescription(dataObject, LstSrcCapabilityMsg);
                        break;
                    case PDMessageType.PD_DATA_MESSAGE_VENDOR_DEFINED:
                        // Vendor-defined objects are interpreted together with object 0 and their
                        // own position i.
                        item.AnalysisString = PD_Events[selectedIndex].GetVDODescription(dataObject, PD_Events[selectedIndex].GetDataObject(0), i);
                        break;
                }
                PacketDetailListViewItems.Add(item);
            }

            RawDataTextBox.Text = PD_Events[selectedIndex].GetPacketRAWDataString();
        }

        private void PacketDetailListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataObjectDetailListViewItems.Clear();
            if (PacketDetailListView.SelectedItems.Count < 1)
                return;
            int selectedIndex = PacketDetailListView.SelectedIndex;
            // The event comes from the packet list's selection. Selecting the third detail row
            // (index 2) decodes GetDataObject(1).
            PDEvent pdEvent = PD_Events[PacketsListView.SelectedIndex];
            // Defaults to a single null entry, so unhandled message types add nothing. The null
            // check in the loop below skips such entries.
            DataObjectDetailListViewItem[] items= new DataObjectDetailListViewItem[1];
            if (selectedIndex == 0)
            {
                items = pdEvent.GetMessageHeaderDataObjectListViewItems(pdEvent.MessageHeader);
            }
            else
            {
                if ((pdEvent.MessageType == PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY)
                    || (pdEvent.MessageType == PDMessageType.PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY))
                {
                    items = pdEvent.GetCapabilityMessageDataObjectListViewItems(pdEvent.GetDataObject(selectedIndex-1));
                }
                else if (pdEvent.MessageType == PDMessageType.PD_DATA_MESSAGE_TYPE_REQUEST)
                {
                    items = pdEvent.GetRequestMessageDataObjectListViewItems(pdEvent.GetDataObject(selectedIndex - 1), LstSrcCapabilityMsg);
                }
                else if (pdEvent.MessageType == PDMessageType.PD_DATA_MESSAGE_VENDOR_DEFINED)
                {
                    // Vendor-defined objects also need object 0, the row index, the initiator's
                    // data role and SOP, and object 1.
                    items = pdEvent.GetVendorDefinedMessageDataObjectListViewItems(pdEvent.GetDataObject(selectedIndex - 1), pdEvent.GetDataObject(0), (UInt32)selectedIndex, pdEvent.InitiatorDataRole, pdEvent.InitiatorSOP, pdEvent.GetDataObject(1));
                }
                
            }

            for(int i=0;i<items.Length;i++)
            {
                if(items[i]!=null)
                    DataObjectDetailListViewItems.Add(items[i]);
            }
        }
    }

}
