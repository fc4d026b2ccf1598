/*
 * A WPF window that lets the user pick a connected agent, view its SUSIControl sensor groups in
 * grids and combo boxes, switch periodic auto-reporting on or off, and read or write GPIO
 * direction and level. The device list and its events come from a single DeviceOnServer instance.
 * A device-register event rebuilds the agent combo box, and a plugin-added event rebinds the tabs
 * for the agent held in the agentID field. The autoreport dictionary drives both the report button
 * label and whether the dispatcher timer runs. The timer only refreshes the existing bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerSample.DeviceOn;

namespace ServerSample
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every handler finds its device in deviceOn.Devices by AgentId, so a device missing from
        /// that list reads as null.
        /// </summary>
        private DeviceOnServer deviceOn;
        /// <summary>
        /// Agent shown in the tabs. It is set in the constructor from the first combo item, which
        /// can be the placeholder text, and afterwards only in cbxDevice_SelectionChanged.
        /// </summary>
        private String agentID;
        /// <summary>
        /// Maps agent ID to whether auto-report was started for it. Keys are added for each device
        /// seen and are cleared only when the device list becomes empty.
        /// </summary>
        private Dictionary<string, bool> autoreport;
        /// <summary>
        /// Seconds. The same value is passed to StartAutoReport and used as the timer period, so
        /// each tick follows one report cycle.
        /// </summary>
        private int interval = 1;
        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public MainWindow()
        {
            InitializeComponent();
            // Handlers are attached before Devices is read, so a registration raised after this
            // point rebuilds the list.
            deviceOn = new DeviceOnServer();
            deviceOn.DeviceRegisterEventOccurred += DeviceOn_DeviceRegisterEventOccurred;
            deviceOn.PluginAddedEventOccurred += DeviceOn_PluginAddedEventOccurred;
            autoreport = new Dictionary<string, bool>();

            List<string> items = new List<string>();
            foreach (Device device in deviceOn.Devices)
            {
                items.Add(device.AgentId);
                autoreport.Add(device.AgentId, false);
            }
            if (items.Count == 0)
            {
                items.Add("No deivce connected");
            }
            this.cbxDevice.ItemsSource = items;
            this.cbxDevice.SelectedIndex = 0;
            agentID = this.cbxDevice.SelectedItem.ToString();

            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = TimeSpan.FromSeconds(interval);
            // Marking the exception handled logs it to the console and keeps the window running
            // instead of ending the application.
            this.Dispatcher.UnhandledException += Dispatcher_UnhandledException;

        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Console.WriteLine(string.Format("An unhandled exception occurred: {0}", e.Exception.Message));
            e.Handled = true;
        }

        private void btnCapability_Click(object sender, RoutedEventArgs e)
        {
            deviceOn.GetCapability(cbxDevice.SelectedItem.ToString());
        }

        /// <summary>
        /// Toggles reporting for the selected agent by its flag in autoreport, then keeps the
        /// button text and timer in step with that flag.
        /// </summary>
        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            if (!autoreport[cbxDevice.SelectedItem.ToString()])
            {
                deviceOn.StartAutoReport(cbxDevice.SelectedItem.ToString(), "SUSIControl", interval);
                autoreport[cbxDevice.SelectedItem.ToString()] = true;
                this.btnReport.Content = "Stop Report";
                // The timer only refreshes bindings; the new values come from the device's
                // periodic reports, so it runs while any device auto-reports.
                dispatcherTimer.Start();
            }
            else
            {
                deviceOn.StopAutoReport(cbxDevice.SelectedItem.ToString(), "SUSIControl");
                autoreport[cbxDevice.SelectedItem.ToString()] = false;
                this.btnReport.Content = "Start Report";
                // The timer stops only when no agent is still reporting. For example, with A and B
                // reporting, stopping A leaves B true, so ticks continue.
                if (!autoreport.ContainsValue(true)) dispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the agent list from deviceOn.Devices. Dispatcher.Invoke moves the combo box
        /// update onto the UI thread, because this event may be raised on another thread.
        /// </summary>
        private void DeviceOn_DeviceRegisterEventOccurred(object sender, EventArgs e)
        {
            List<string> newItems = new List<string>();
            foreach (Device device in deviceOn.Devices)
            {
                newItems.Add(device.AgentId);
                // Existing flags are kept, so an agent that is already reporting still shows "Stop
                // Report" after the list is rebuilt.
                if (!autoreport.ContainsKey(device.AgentId))
                {
                    autoreport.Add(device.AgentId, false);
                }
            }
            if (newItems.Count == 0)
            {
                newItems.Add("No deivce connected");
                autoreport.Clear();
            }
            this.Dispatcher.Invoke(() =>
            {
                int selectedIndex = this.cbxDevice.SelectedIndex;
                this.cbxDevice.ItemsSource = newItems;
                // Restores the selection by position, not by agent ID, so a reordered list can
                // select a different agent. For example, with index 2 selected and a new list of 2
                // items, 2 > 2 is false and index 0 is chosen. An index of -1 passes the test and
                // leaves nothing selected.
                this.cbxDevice.SelectedIndex = this.cbxDevice.Items.Count > selectedIndex ? selectedIndex : 0;
            });
        }

        /// <summary>
        /// Rebinds every tab for the tracked agent on the UI thread so the newly added plugin data
        /// appears.
        /// </summary>
        private void DeviceOn_PluginAddedEventOccurred(object sender, EventArgs e)
        {

            this.Dispatcher.Invoke(() =>
            {
                UpdateTabItems(this.agentID);
            });

        }

        private void cbxDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null occurs while ItemsSource is being replaced. Reselecting the same agent skips a
            // full rebind.
            if (this.cbxDevice.SelectedItem == null || this.agentID == this.cbxDevice.SelectedItem.ToString())
                return;

            agentID = this.cbxDevice.SelectedItem.ToString();
            // GetValueOrDefault gives false for keys that are not present, such as the placeholder
            // text, so the button then reads "Start Report".
            this.btnReport.Content = autoreport.GetValueOrDefault(agentID) ? "Stop Report" : "Start Report";
            UpdateTabItems(this.agentID);

        }



        /// <summary>
        /// Binds each grid to the sensor lists of the agent's SUSIControl. For SDRAM and GPU, the
        /// combo box lists the dictionary keys and the grid starts on the first entry; later
        /// choices go through their SelectionChanged handlers. GPIO selects its first pin and
        /// delegates to UpdateGPIOData. When the device or its SUSIControl is missing, everything
        /// is cleared and the GPIO controls are disabled.
        /// </summary>
        private void UpdateTabItems(string agentID)
        {

            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);

            if (device != null && device.SUSIControl != null)
            {
                this.dgPlatformInfo.ItemsSource = device.SUSIControl.PlatformInformation.sensors;
                this.dgSUSIInfo.ItemsSource = device.SUSIControl.SUSIIoTInformation.sensors;
                BindDiskInfoSensor(agentID);
                // A null SDRAM makes the lifted comparison null > 0, which is false, so this falls
                // to the clearing branch.
                if (device.SUSIControl.SDRAM?.sdrams.Count > 0)
                {
                    this.cbxSDRAM.ItemsSource = device.SUSIControl.SDRAM.sdrams.Keys;
                    // Setting the index can raise cbxSDRAM_SelectionChanged. The next line still
                    // binds the first module's sensors directly.
                    this.cbxSDRAM.SelectedIndex = 0;
                    this.dgSDRAMInfo.ItemsSource = device.SUSIControl.SDRAM.sdrams.First().Value.sensors;
                }
                else
                {
                    this.cbxSDRAM.ItemsSource = null;
                    this.dgSDRAMInfo.ItemsSource = null;
                }

                if (device.SUSIControl.GPUInfo?.gpus.Count > 0)
                {
                    this.cbxGPU.ItemsSource = device.SUSIControl.GPUInfo.gpus.Keys;
                    this.cbxGPU.SelectedIndex = 0;
                    this.dgGPUInfo.ItemsSource = device.SUSIControl.GPUInfo.gpus.First().Value.sensors;
                }
                else
                {
                    this.cbxGPU.ItemsSource = null;
                    this.dgGPUInfo.ItemsSource = null;
                }

                if (device.SUSIControl.GPIO?.gpios.Count > 0)
                {
                    this.cbxGPIO.ItemsSource = device.SUSIControl.GPIO.gpios.Keys;
                    this.cbxGPIO.SelectedIndex = 0;
                    // The pin name is read back from the combo box, so it matches the first key
                    // shown.
                    string gpioname = this.cbxGPIO.SelectedItem.ToString();
                    UpdateGPIOData(agentID, gpioname);

                }
                else
                {
                    this.cbxGPIO.ItemsSource = null;
                }

            }
            else
            {
                this.dgPlatformInfo.ItemsSource = null;
                this.dgSUSIInfo.ItemsSource = null;
                this.dgDiskInfo.ItemsSource = null;
                this.cbxSDRAM.ItemsSource = null;
                this.dgSDRAMInfo.ItemsSource = null;
                this.cbxGPU.ItemsSource = null;
                this.dgGPUInfo.ItemsSource = null;
                this.cbxGPIO.ItemsSource = null;
                this.rbDirIn.IsEnabled = false;
                this.rbDirOut.IsEnabled = false;
                this.btnDirGet.IsEnabled = false;
                this.rbLevelHigh.IsEnabled = false;
                this.rbLevelLow.IsEnabled = false;
                this.btnLevelGet.IsEnabled = false;
            }
            // Runs in both branches because BindHardwareMonitorSensor clears dgHWM itself when the
            // device is missing.
            BindHardwareMonitorSensor(agentID);
        }

        private void BindDiskInfoSensor(string agentID)
        {
            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);

            if (device != null && device.SUSIControl != null)
            {
                this.dgDiskInfo.ItemsSource = device.SUSIControl.DiskInfo.sensors;
            }
        }

        /// <summary>
        /// Flattens the voltage, temperature and fan groups into one list for a single grid. Before
        /// each group that is present, it inserts a header row, a String-typed Sensor whose Name is
        /// the group label. For example, 2 voltage and 3 temperature sensors with no fan group give
        /// 7 rows: header, 2, header, 3.
        /// </summary>
        private void BindHardwareMonitorSensor(string agentID)
        {
            List<Sensor> sensors = new List<Sensor>();
            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);

            if (device != null && device.SUSIControl != null)
            {
                if (device.SUSIControl.HardwareMonitor.Voltage != null)
                {
                    Sensor title = new Sensor();
                    title.Name = "Voltage:";
                    title.type = Valuetype.String;
                    sensors.Add(title);
                    sensors.AddRange(device.SUSIControl.HardwareMonitor.Voltage.sensors);
                }
                if (device.SUSIControl.HardwareMonitor.Temperature != null)
                {
                    Sensor title = new Sensor();
                    title.Name = "Temperature:";
                    title.type = Valuetype.String;
                    sensors.Add(title);
                    sensors.AddRange(device.SUSIControl.HardwareMonitor.Temperature.sensors);
                }
                if (device.SUSIControl.HardwareMonitor.FanSpeed != null)
                {
                    Sensor title = new Sensor();
                    title.Name = "Fan Speed:";
                    title.type = Valuetype.String;
                    sensors.Add(title);
                    sensors.AddRange(device.SUSIControl.HardwareMonitor.FanSpeed.sensors);
                }
                this.dgHWM.ItemsSource = sensors;

            }
            else
            {
                this.dgHWM.ItemsSource = null;
            }

        }

        /// <summary>
        /// Sets the enabled and checked state of the direction and level controls from the pin's
        /// "Dir" and "Level" sensors. It returns without changing anything when the device or name
        /// is null.
        /// </summary>
        private void UpdateGPIOData(string agentID, string? gpioname)
        {



            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);

            if (device == null || gpioname == null)
                return;
            if (device.SUSIControl.GPIO.gpios.ContainsKey(gpioname))
            {
                Sensor? dir = device.SUSIControl.GPIO.gpios[gpioname].FindSensor("Dir");
                if (dir != null)
                {
                    this.rbDirIn.IsEnabled = true;
                    this.rbDirOut.IsEnabled = true;
                    this.btnDirGet.IsEnabled = true;
                    // A true bv means input. The level buttons are disabled for inputs and enabled
                    // for outputs.
                    if (dir.bv == true) //Input
                    {
                        this.rbDirIn.IsChecked = true;
                        this.rbLevelHigh.IsEnabled = false;
                        this.rbLevelLow.IsEnabled = false;
                    }
                    else
                    {
                        this.rbDirOut.IsChecked = true;
                        this.rbLevelHigh.IsEnabled = true;
                        this.rbLevelLow.IsEnabled = true;
                    }

                }
                else
                {
                    this.rbDirIn.IsEnabled = false;
                    this.rbDirOut.IsEnabled = false;
                    this.btnDirGet.IsEnabled = false;
                }

                Sensor? level = device.SUSIControl.GPIO.gpios[gpioname].FindSensor("Level");
                if (level != null)
                {
                    this.btnLevelGet.IsEnabled = true;
                    if (level.bv == true) //Level is high
                        this.rbLevelHigh.IsChecked = true;
                    else
                        this.rbLevelLow.IsChecked = true;
                }
                else
                {
                    // Runs after the direction block, so a pin without a Level sensor disables the
                    // level buttons even when it is an output. When Level exists, their enabled
                    // state stays as the direction block left it.
                    this.rbLevelHigh.IsEnabled = false;
                    this.rbLevelLow.IsEnabled = false;
                    this.btnLevelGet.IsEnabled = false;
                }

            }
            else
            {
                this.rbDirIn.IsEnabled = false;
                this.rbDirOut.IsEnabled = false;
                this.btnDirGet.IsEnabled = false;
                this.rbLevelHigh.IsEnabled = false;
                this.rbLevelLow.IsEnabled = false;
                this.btnLevelGet.IsEnabled = false;
            }

        }


        /// <summary>
        /// Shows the sensors of the SDRAM module chosen by name for the agent held in agentID. A
        /// missing device yields a null ItemsSource.
        /// </summary>
        private void cbxSDRAM_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);


            if (this.cbxSDRAM.SelectedItem == null)
                return;

            string name = this.cbxSDRAM.SelectedItem.ToString();
            this.dgSDRAMInfo.ItemsSource = device?.SUSIControl.SDRAM.sdrams[name].sensors;

        }

        private void cbxGPU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Device? device = deviceOn.Devices.Find(x => x.AgentId == agentID);


            if (this.cbxGPU.SelectedItem == null)
                return;

            string name = this.cbxGPU.SelectedItem.ToString();
            this.dgGPUInfo.ItemsSource = device?.SUSIControl.GPUInfo.gpus[name].sensors;
        }


        /// <summary>
        /// Items.Refresh re-reads each bound collection, so values changed inside the same sensor
        /// objects appear. InvalidateRequerySuggested asks commands to re-evaluate whether they can
        /// execute.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {


            dgPlatformInfo.Items.Refresh();
            dgSUSIInfo.Items.Refresh();
            dgDiskInfo.Items.Refresh();
            cbxSDRAM.Items.Refresh();
            dgSDRAMInfo.Items.Refresh();
            cbxGPU.Items.Refresh();
            dgGPUInfo.Items.Refresh();
            dgHWM.Items.Refresh();
            CommandManager.InvalidateRequerySuggested();
        }

        private void cbxGPIO_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (this.cbxGPIO.SelectedItem == null)
                return;

            string name = this.cbxGPIO.SelectedItem.ToString();
            UpdateGPIOData(agentID, name);
        }

        /// <summary>
        /// Reads the pin direction from the device. Null means the read failed; any non-null text
        /// other than "true" (case-insensitive) is treated as output. Because await resumes on the
        /// UI thread here, the radio buttons can be set directly.
        /// </summary>
        private async void btnDirGet_Click(object sender, RoutedEventArgs e)
        {

            if (this.cbxGPIO.SelectedItem == null)
                return;

            string gpioname = this.cbxGPIO.SelectedItem.ToString();


            // The sensor path is built from the pin name. For a pin named "P1" it is
            // "GPIO/P1/Dir".
            string data = await deviceOn.GetSensorData(agentID, "SUSIControl", "GPIO/" + gpioname + "/Dir");

            if (data != null)
            {
                if (data.ToLower() == "true")
                {
                    this.rbDirIn.IsChecked = true;
                    this.rbLevelLow.IsEnabled = false;
                    this.rbLevelHigh.IsEnabled = false;
                }
                else
                {
                    this.rbDirOut.IsChecked = true;
                    this.rbLevelLow.IsEnabled = true;
                    this.rbLevelHigh.IsEnabled = true;
                }
                MessageBox.Show("Get GPIO direction successfully.");
            }
            else
                MessageBox.Show("Failed to get GPIO direction.");

        }

        /// <summary>
        /// Same flow as btnDirGet_Click for the "Level" sensor. "true" checks High; any other
        /// non-null text checks Low.
        /// </summary>
        private async void btnLevelGet_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbxGPIO.SelectedItem == null)
                return;

            string gpioname = this.cbxGPIO.SelectedItem.ToString();
            string data = await deviceOn.GetSensorData(agentID, "SUSIControl", "GPIO/" + gpioname + "/Level");

            if (data != null)
            {
                if (data.ToLower() == "true")
                {
                    this.rbLevelHigh.IsChecked = true;
                }
                else
                {
                    this.rbLevelLow.IsChecked = true;
                }
                MessageBox.Show("Get GPIO level successfully.");
            }
            else
                MessageBox.Show("Failed to get GPIO level.");
        }

        /// <summary>
        /// Shared by both direction radio buttons; the button's Content tells which one was
        /// clicked. Clicking "Input" while checked gives bInput true, and clicking "Output" gives
        /// false. GetValueOrDefault(true) treats an indeterminate state as checked.
        /// </summary>
        private async void rbDir_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbxGPIO.SelectedItem == null)
                return;

            string gpioname = this.cbxGPIO.SelectedItem.ToString();

            var rb = sender as RadioButton;

            bool bInput = false;
            if (rb.Content.ToString() == "Input")
                bInput = rb.IsChecked.GetValueOrDefault(true);
            else
                bInput = !rb.IsChecked.GetValueOrDefault(true);

            bool bRet = await deviceOn.SetSensorData(agentID, "SUSIControl",
                "GPIO/" + gpioname + "/Dir", Valuetype.Boolean, bInput ? "true" : "false");

            // On failure only a message is shown, and the radio selection stays as clicked.
            if (bRet == true)
            {
                if (bInput)
                {
                    this.rbLevelLow.IsEnabled = false;
                    this.rbLevelHigh.IsEnabled = false;
                }
                else
                {
                    this.rbLevelLow.IsEnabled = true;
                    this.rbLevelHigh.IsEnabled = true;
                }
                MessageBox.Show("Set GPIO direction successfully.");
            }
            else
                MessageBox.Show("Failed to set GPIO direction.");

        }

        /// <summary>
        /// Same pattern as rbDir_Click, using the "High" content and writing the "Level" path. On
        /// success the matching level button is checked again.
        /// </summary>
        private async void rbLevel_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbxGPIO.SelectedItem == null)
                return;
            string gpioname = this.cbxGPIO.SelectedItem.ToString();

            var rb = sender as RadioButton;

            bool bHigh = false;
            if (rb.Content.ToString() == "High")
                bHigh = rb.IsChecked.GetValueOrDefault(true);
            else
                bHigh = !rb.IsChecked.GetValueOrDefault(true);

            bool bRet = await deviceOn.SetSensorData(agentID, "SUSIControl",
                "GPIO/" + gpioname + "/Level", Valuetype.Boolean, bHigh ? "true" : "false");

            if (bRet == true)
            {
                if (bHigh)
                {
                    this.rbLevelHigh.IsChecked = true;
                }
                else
                {
                    this.rbLevelLow.IsChecked = true;
                }
                MessageBox.Show("Set GPIO level successfully.");
            }
            else
                MessageBox.Show("Failed to set GPIO level.");
        }
    }


}
