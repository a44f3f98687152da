/*
 * Lets the user pick a firmware file, parse it into sectors and slices, connect to the selected
 * device, move the device into its bootloader if needed, and run the upload while a progress bar
 * advances. LoadFirmware must run first: it fills fw and progressSlice and enables the update
 * button. UpdateButton_Clicked only opens the port. Port_ConnectionChanged then runs the mode
 * handshake and starts G709BTP7Updater. Upd_Message turns the updater's messages into progress
 * ticks, log lines and the final jump to the application, and it restores the buttons that the
 * handshake hid.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using G70xSystem;
using ISerialMP;
using ISerialMP.Interop;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace G70xToolMP.AppCore;

public partial class FirmwareUpdatePopup : Popup
{
    /// <summary>
    /// Supplies the Description shown by Open, and a port only when it is a NativeBLE.DeviceRecord.
    /// </summary>
    private ISerialMP.UniversalDeviceRecord record;
    static string android_file_type = "application/octet-stream";
    static string ios_file_type = "com.pelralio.g709";
    static string winui_file_type = ".g709";
    /// <summary>
    /// Shared by every instance and used only as the picker filter. On Android the filter is a
    /// generic binary MIME type, so the extension check in LoadFirmware is what rejects other files
    /// there.
    /// </summary>
    static FilePickerFileType customFileType =
                new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                            { DevicePlatform.WinUI, new[] { winui_file_type } }, // file extension on winui
                            { DevicePlatform.Android, new[] { android_file_type }}, // MIME type android
                            { DevicePlatform.iOS, new[] { ios_file_type} }, // UTType values iOS
                    });

    /// <summary>
    /// Null until a file loads, and handed unchanged to the updater.
    /// </summary>
    GenericFirmware fw;
    /// <summary>
    /// Fraction of the bar added per "[TICK]". For example, 40 slices give 0.025 each, and 40 ticks
    /// reach 1.0.
    /// </summary>
    double progressSlice = 0;
    /// <summary>
    /// Guards scrollLogToEnd so a call made while a scroll is pending returns without scrolling.
    /// </summary>
    volatile bool scrolling = false;
    ISerial? Port;
    /// <summary>
    /// Returned by Open; CancelButton_Clicked is its only writer.
    /// </summary>
    bool result;
    public FirmwareUpdatePopup(UniversalDeviceRecord r)
    {
        InitializeComponent();
        record = r;
        cancelButton.Clicked += CancelButton_Clicked;
        updateButton.Clicked += UpdateButton_Clicked;
        openButton.Clicked += OpenButton_Clicked;
        Loaded += FirmwareUpdatePopup_Loaded;
	}

    /// <summary>
    /// Loading errors are logged here rather than escaping this async void handler.
    /// </summary>
    private async void OpenButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button b)
        {
            try
            {
                await LoadFirmware();
            }
            catch (Exception ex)
            {
                WriteLogLine(ex.Message);
            }
        }
    }

    protected async Task LoadFirmware()
    {
        FileResult? result = null;
		try
		{
            // The flag stays set only while the picker is shown, and the finally block clears it
            // even when the picker throws.
            AppX.DialogIsOpen = true;
            result = await FilePicker.PickAsync(new PickOptions() { FileTypes = customFileType, PickerTitle = "Select Firmware File" });
		}
		catch (Exception ex)
		{
			//The user canceled
            WriteLogLine(ex.Message);
		}
        finally
        {
            AppX.DialogIsOpen = false;
        }
		// A null result means the picker returned nothing or threw.
		if (result == null) return;
        using Stream s =await result.OpenReadAsync();
        // Contains matches ".g709", and also any longer extension holding that text, such as
        // ".g709x".
        if (Path.GetExtension(result.FileName).Contains("g709"))
        {
            var allbytes=new byte[s.Length];
            // The whole file is read into memory, so its length must fit in an int.
            await s.ReadExactlyAsync(allbytes, 0, (int)s.Length);
            fw = new G709BTP7Updater.Firmware(0x08003800, allbytes);
            pBar.Progress = 0;
            // Sums Slices.Count over all sectors. For example, sectors of 10, 10 and 5 slices give
            // 25, so progressSlice is 0.04. With zero slices the float division gives infinity
            // instead of throwing.
            int totalSlices=0;
            for (int i = 0; i < fw.Sectors.Count; i++)
             {
                for (int j = 0; j < fw.Sectors[i].Slices.Count; j++)
                {
                    totalSlices++;
                }
            }
            progressSlice = 1.0f / totalSlices;
            logBox.Text = "";
            WriteLogLine(result.FileName + " Loaded");
            WriteLogLine("Size: " + fw.Size);
            WriteLogLine("Sectors: " + fw.Sectors.Count);
            WriteLogLine("CRC: " + fw.CRC32E.ToString("X8"));
            // Update becomes possible only after a file has loaded.
            updateButton.IsEnabled =true;
        }
        else
        {
            WriteLogLine("Invalid File");
        }
	}

    /// <summary>
    /// Every append also asks the view to scroll to the end, and scroll failures are ignored so
    /// logging never throws.
    /// </summary>
    public async void WriteLog(string text)
    {
        logBox.Text += text;
        try
        {
            await scroll.ScrollToAsync(logBox, ScrollToPosition.End, true);
        }
        catch
        {

        }
    }

    public void WriteLogLine(string text)
    {
        WriteLog(text + Environment.NewLine);
    }

    protected async void scrollLogToEnd()
    {
        if(!scrolling)
        { 
            scrolling = true;
            // Waits 5 ms before scrolling and clears the guard only after the scroll finishes.
            await Task.Delay(5);
            await scroll.ScrollToAsync(logBox, ScrollToPosition.End, true);
            scrolling = false;
        }
    }

    /// <summary>
    /// Handlers are attached before Open so the connection event reaches Port_ConnectionChanged,
    /// where the rest of the work happens.
    /// </summary>
    private void UpdateButton_Clicked(object? sender, EventArgs e)
    {
        ISerial? port = null;
        if (record is ISerialMP.Interop.NativeBLE.DeviceRecord nb)
        {
            port=nb.MakePort;
        }
        if (port!=null)
        {
            this.Port = port;
            port.ConnectionChanged+=Port_ConnectionChanged;
            port.LogEvent+=Port_LogEvent;
            WriteLogLine("Trying to open port "+port.ToString());
            port.Open();
        }
        else
        {
            WriteLogLine("Please select a device first");
        }
    }

    private void Port_LogEvent(object? sender, string text)
    {
        WriteLogLine(text);
    }

    /// <summary>
    /// r.Result true means the port connected and the handshake begins; false means it is gone and
    /// the popup's state is reset.
    /// </summary>
    private async void Port_ConnectionChanged(object? sender, OperationResult r)
    {
        if (sender is ISerial port)
        {
            if (r.Result)
            {
                // The buttons stay hidden until disconnect or "[END]", so no second update or
                // cancel can start during the transfer.
                openButton.IsVisible = false;
                cancelButton.IsVisible = false;
                updateButton.IsVisible = false;
                //check if we are in the bootloader or application
                //send an @? since this will change the mode
                bool readyToUpdate = false;

                // CRLF mode makes ReadLine return one reply line, and each query waits up to 750
                // ms.
                port.Mode = RxMode.CRLF;
                var mode = await port.ReadLine("@?\r", 750);
                if (mode.Result)
                {
                    WriteLogLine(mode.String);
                    //We are in the APP, enter the bootloader
                    if (mode.String.Contains("APP"))
                    {
                        // After the device answers the boot command, it is given 500 ms and then
                        // queried again, and it must now report BOOT.
                        string boot = "AT+BOOTL=0\r";
                        var sr = await port.ReadLine(boot, 750);
                        if (sr.Result)
                        {
                            WriteLogLine(sr.String+"1");
                            await Task.Delay(500);
                            // test again to make sure we are in the bootloader
                            mode = await port.ReadLine("@?\r", 750);
                            if (mode.Result)
                            {
                                if (mode.String.Contains("BOOT"))
                                {
                                    readyToUpdate = true;
                                    await Task.Delay(500);
                                }
                                else
                                {
                                    WriteLogLine("Bootloader failed to identify itself, aborting.");
                                }
                            }
                            else
                            {
                                // No reply arrived to the second query.
                                WriteLogLine("This unit doesn't support firmware updates.");
                            }
                        }
                    }
                    else if (mode.String.Contains("BOOT"))
                    {
                        readyToUpdate = true;
                    }
                    else
                    {
                        WriteLogLine("Firmware update failed.");
                    }
                    if (readyToUpdate)
                    {
                        port.Mode = RxMode.CRLF;
                        // Update is not awaited; progress and completion come back only through
                        // Message.
                        var upd = new G709BTP7Updater(port, fw);
                        upd.Message += Upd_Message;
                        pBar.Progress = 0;
                        upd.Update();
                    }
                    else
                    {
                        port.Close();
                    }
                }
                else
                {
                    WriteLogLine("The device didn't answer, aborting.");
                    port.Close();
                }
            }
            else
            {
                // Unsubscribing here means the next click on the same port does not attach the
                // handlers twice.
                this.Port = null;
                updateButton.IsVisible = true;
                openButton.IsVisible = true;
                cancelButton.IsVisible = true;
                port.ConnectionChanged -= Port_ConnectionChanged;
                port.LogEvent-=Port_LogEvent;
            }
        }
	}

    /// <summary>
    /// The protocol is "[TICK]" to advance the bar, "[END]" to finish, and any other text is
    /// logged.
    /// </summary>
    private async void Upd_Message(object? sender, string message)
    {
        if (sender is G709BTP7Updater u)
        {
            switch (message)
            {
                case "[TICK]":
                    pBar.Progress += progressSlice;
                    break;
                case "[END]":
                    // Only a successful update jumps to the application and closes the port; the
                    // buttons come back either way.
                    if (u.UpdateSuccessful)
                    {
                        //All done jump to app
                        await u.JumpToApp();
                        u.Port?.Close();
                        await Task.Delay(500);
                        scrollLogToEnd();
                    }
                    updateButton.IsVisible = true;
                    openButton.IsVisible = true;
                    cancelButton.IsVisible = true;

                    break;
                default:
                    WriteLogLine(message);
                    break;
            }
        }
    }

    private void CancelButton_Clicked(object? sender, EventArgs e)
    {
        result = false;
        // The close is not awaited, and Open then returns false.
        AppX.Page.ClosePopupAsync(this);
    }

    private void FirmwareUpdatePopup_Loaded(object? sender, EventArgs e)
    {
        WidthRequest = 300;
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            // Phones take 95% of the page height; other idioms use a fixed 380, and all use width
            // 300.
            HeightRequest = AppX.Page.Height * 0.95f;
        }
        else
        {
            HeightRequest = 380;
        }
    }

    public async Task<bool> Open()
    {
        infoLabel.Text=record.Description;
        // Tapping outside cannot close the popup, so only the cancel button closes it.
        var opt = new PopupOptions
        {
            Shadow = null,
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null,
            PageOverlayColor = Colors.CadetBlue.WithAlpha(0.4f),
        };
        await AppX.Page.ShowPopupAsync(this, opt);
        // Read once the awaited ShowPopupAsync completes.
        return result;
    }
}
