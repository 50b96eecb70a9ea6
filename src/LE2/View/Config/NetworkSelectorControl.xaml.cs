/*
 * Lets the user pick a network adapter and, optionally, a port from 1 to 65535, reporting changes
 * through AdapterChange and PortChange. init must be called with a manager before the adapter list
 * fills; after that, every manager change rebuilds the list on the UI thread. The preferred MAC
 * and IP choose the initial selection and are updated only by user selections, not by programmatic
 * ones. Port edits flow from the numeric box through Port, and adapter choices flow from the combo
 * box through Adapter.
 */
using MeldeDor.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace LE2.View.Config {
  /// <summary>
  /// Interaction logic for NetworkSelectorControl.xaml
  /// </summary>
  public partial class NetworkSelectorControl : System.Windows.Controls.UserControl {
    public delegate void AdapterChangeHandler(NetworkAdapter adapter);

    public delegate void PortChangeHandler(int port);

    public event PortChangeHandler PortChange;

    public event AdapterChangeHandler AdapterChange;

    public NetworkSelectorControl() {
      InitializeComponent();

      // Restricts the numeric box to whole numbers in the valid port range.
      portBox.MinValue = 1;
      portBox.MaxValue = 65535;
      portBox.DecimalPlaces = 0;

      defaultLabel.Visibility = Visibility.Hidden;
      broadcastAddressLabel.Visibility = Visibility.Hidden;

      portBox.ValueChanged += portBox_ValueChanged;
      networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;
    }

    /// <summary>
    /// Subscribes to adapter changes before filling the list, so later changes are not missed.
    /// </summary>
    public void init(NetworkAdapterManager manager) {
      m_manager = manager;
      m_manager.AdaptersChange += m_manager_AdaptersChange;

      updateNetworkAdapter();
    }

    public bool PortVisible {
      get {
        return portGrid.Visibility == Visibility.Visible;
      }
      set {
        if (value) {
          portGrid.Visibility = Visibility.Visible;
        }
        else {
          portGrid.Visibility = Visibility.Collapsed;
        }
      }
    }

    public bool BroadcastAddressVisible {
      get {
        return broadcastAddressLabel.Visibility == Visibility.Visible;
      }
      set {
        if (value) {
          broadcastAddressLabel.Visibility = Visibility.Visible;
        }
        else {
          broadcastAddressLabel.Visibility = Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// Write-only; setting it shows the label, which stays hidden until then.
    /// </summary>
    public int DefaultPort {
      set {
        defaultLabel.Visibility = Visibility.Visible;
        string labelText = "default is " + value.ToString();
        defaultLabel.Content = labelText;
        defaultLabel.ToolTip = labelText;
      }
    }

    public int Port {
      get {
        return (int)portBox.Value;
      }
      // PortChange is raised once on every set, even when the value is unchanged. A new value goes
      // into portBox, whose ValueChanged sets Port again with the value now in the box.
      set {
        if (portBox.Value != value) {
          portBox.Value = value;
          return;
        }
        if (PortChange != null) {
          PortChange(value);
        }
      }
    }

    public NetworkAdapter Adapter {
      get {
        return m_curAdapter;
      }
      // Null is ignored. An adapter with the same MAC, IP and connected state only reselects
      // without raising AdapterChange.
      set {
        if (value == null) {
          return;
        }

        if (m_curMAC == value.mac && m_curIp == value.ip && m_curAdapter != null && m_curAdapter.connected == value.connected) {
          updateSelectedItem(value);
          return;
        }
        // The fields are updated before selecting, so the reentrant SelectionChanged call takes
        // the unchanged path.
        m_curAdapter = value;

        m_curMAC = value.mac;
        m_curIp = value.ip;
        updateSelectedItem(value);

        if (AdapterChange != null) {
          AdapterChange(m_curAdapter);
        }
      }
    }

    private void updateSelectedItem(NetworkAdapter adapter) {
      // The flag keeps SelectionChanged from saving a programmatic selection as the preferred MAC
      // and IP.
      m_suspendAdapterUpdate = true;
      networkInterfaceBox.SelectedItem = adapter;
      broadcastAddressLabel.Content = "broadcast to " + adapter.broadcastIp;
      m_suspendAdapterUpdate = false;
    }

    private string m_preferredMAC = "";

    public string PreferredMAC {
      get { return m_preferredMAC; }
      set { m_preferredMAC = value; }
    }

    private string m_preferredIP = "";

    public string PreferredIP {
      get { return m_preferredIP; }
      set { m_preferredIP = value; }
    }

    private bool m_allowTheAnyAdapter = false;

    public bool AllowTheAnyAdapter {
      get { return m_allowTheAnyAdapter; }
      set { m_allowTheAnyAdapter = value; }
    }

    private String m_curMAC = "";
    private String m_curIp = "";
    private bool m_suspendAdapterUpdate = false;
    private NetworkAdapter m_curAdapter = null;

    private NetworkAdapterManager m_manager;

    private void updateNetworkAdapter() {
      // Clearing the items raises SelectionChanged with no selection; the handler ignores it.
      networkInterfaceBox.Items.Clear();
      List<NetworkAdapter> adapters = m_manager.NetworkAdapters;
      if (AllowTheAnyAdapter) {
        adapters.Insert(0, m_manager.AnyAdapter);
      }

      // If the suitable adapter is not in the list, it is added so it can still be selected.
      NetworkAdapter selectedAdapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredMAC, m_preferredIP);
      if (!adapters.Contains(selectedAdapter)) {
        adapters.Add(selectedAdapter);
      }

      foreach (NetworkAdapter adapter in adapters) {
        networkInterfaceBox.Items.Add(adapter);
      }

      Adapter = selectedAdapter;
    }

    private void m_manager_AdaptersChange(List<NetworkAdapter> adapters) {
      // Queued onto the control's dispatcher so the combo box is rebuilt on the UI thread.
      Dispatcher.BeginInvoke(new MethodInvoker(() => {
        updateNetworkAdapter();
      }));
    }

    private void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      NetworkAdapter adapter = networkInterfaceBox.SelectedItem as NetworkAdapter;
      if (adapter != null) {
        if (!m_suspendAdapterUpdate) {
          m_preferredMAC = adapter.mac;
          m_preferredIP = adapter.ip;
        }

        Adapter = adapter;
      }
    }

    private void portBox_ValueChanged(NumericEntryControl control) {
      Port = (int)portBox.Value;
    }
  }
}
