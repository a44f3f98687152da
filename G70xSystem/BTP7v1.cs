using ISerialMP;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    /// <summary>
    /// BTP7 probe management layer
    /// Includes AT command encoding
    /// </summary>
    public class BTP7v1 : Soul_V2
    {
        /// <summary>
        /// BTP7 probe management library class constructor
        /// </summary>
        /// <param name="_sys"></param>
        public BTP7v1(G70xSys _sys) : base(_sys)
        {
            // SynchronizationContext.Current is null when the constructor runs on a thread without
            // a context, such as a thread-pool thread.
            context = SynchronizationContext.Current;
        }

        /// <summary>
        /// New configuration save procedure for BTP7
        /// </summary>
        /// <returns></returns>
        public async override Task<bool> SetConfiguration()
        {
            // First create the binary configuration data stream
            byte[] b = this.encodeConfiguration();
            // Create a config AT command containing the binary data in base 64
            ByteBuffer abf = new ByteBuffer("AT+CFG=");
            // Base64 text never contains CR, so the CR appended below is the only line terminator
            // the device sees.
            abf.AddString(Convert.ToBase64String(b));
            // End with a CR, we need this as it is not part of the base64 payload
            string atCommand = abf.ToString()+"\r";

            // Get exclusive access to the communication port
            await semaphoreWait();

            // The try block assigns response on every path before the finally runs. If ReadLine
            // throws, the port is still released and LastResponse keeps its previous value.
            OperationResult response;
            // We do it in a try statement otherwise we would need to control all the possible exit points
            try
            {
                // Send the configation and get a response
                response = await Port.ReadLine(atCommand, 500);
                // Result only says a line arrived in time; whether the device accepted the data is
                // checked separately from the text.
                if (response.Result)
                {
                    // Check if the response contains OK, this is just a simple contains command with string as parameter
                    if (response.String.Contains("OK"))
                    {
                        // Issue a save command
                        response = await Port.ReadLine("AT+SAVE=" + this.SaveKey.ToString() + "\r", 500);

                        //This will most likely be empty so nothing to do with it unless you wish to log it
                        Util.WriteLogLine(response.String ?? "");
                    }
                    else
                    {
                        // The failure result is rebuilt because the port-level read itself
                        // succeeded.
                        Util.WriteLogLine("Saving settings failed: " + response.String);
                        // The device answered but refused the configuration: nothing was saved
                        response = new OperationResult(false, response.String);
                    }
                }
                else
                {
                    Util.WriteLogLine("Saving settings failed, unexpected response: " + response.String);
                }
            }
            finally
            {
                // Make sure we release the port from our control so other tasks can use it
                this.semaphoreRelease();
            }

            // After an accepted configuration, the overall outcome is that of the AT+SAVE
            // exchange, not of the AT+CFG one.
            LastResponse = response;
            
            // Return the overall success/fail true/false of the configuration save operation 
            return LastResponse.Result;

        }

        /// <summary>
        /// LPG gas calibration override for BTP7
        /// </summary>
        /// <returns>True if command has been sent and response received, False otherwise</returns>
        public async override Task<bool> CalibrateLPG()
        {
            Util.WriteLogLine("Calibrating LPG...");
            ByteBuffer bf = new ByteBuffer();
            // Ask for exclusive communication rights..
            await semaphoreWait();

            try //we use a try statement otherwise we would need to consider api all possible exit points
            {
                // The calibration reply spans several lines, so the whole packet is read rather
                // than a single line.
                bf = await Port.ReadPacket("AT+CAL\r", 1000);
                
                // If there is something...

                if (bf.Count > 0)
                {
                    // Analyze the string, it will be longer, lets look for a specific pattern
                    string str = Util.CleanString(bf.ToString());
                    // The outcome is expected on the second line; the first line is never
                    // inspected.
                    string[] lines = Util.GetLines(str);

                    Util.WriteLogLine(str);
                    // We expect multiple lines so lets...
                    if (lines.Length > 1)
                    {
                        // try to match the result
                        if (lines[1].Contains("CALIBRATION OK"))
                        {
                            // Calibration went well
                            LastResponse = new OperationResult(true, lines[1]);

                            // Now we save so we sudd sure we stored the new calibration value correcty on the display, we don't care about the result
                            await Port.ReadLine("AT+SAVE="+this.SaveKey.ToString()+"\r", 150);
                            // Returns true whatever the save reply is; LastResponse keeps the
                            // calibration line, not the save reply.
                            return true;

                        }
                        else
                        {
                            //Something somewhere went wrong, we tell the parent class the String from the device
                            LastResponse = new OperationResult(false, lines.Last() ?? "Timeout") ;
                            // The device's last line is passed on so the caller can show why it
                            // failed.
                            return false;
                        }
                    }
                    else
                    {
                        // We received something though
                        LastResponse = new OperationResult(false, "Calibration Timeout" );
                        // A reply of one line or less is reported the same way as no reply at all.
                        Util.WriteLogLine("Calibration Timeout");
                    }


                }
                else
                {
                    // Nothing came back at all
                    LastResponse = new OperationResult(false, "Calibration Timeout");
                }

            }
            finally
            {
                // release the port to permit other tasks to use it
                semaphoreRelease();
            }
            // If something went wrong return false
            return false;
        }
    }
}
