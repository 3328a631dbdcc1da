using System;
using System.Threading;
using System.Windows.Forms;
namespace Dalleno.CE.DeviceIO
{
   /// <summary>
   /// Summary description for clsInterProcIO. Handles the message sent to and from
   /// the controller
   /// </summary>
   public class clsInterProcIO
   {
      //communications state for control
      private enum enuCommsStatus
      {
         ioGeneral = 0,                        //general communications default
			ioConfirmationOnTransmit = 1,         //command transmitted, awaiting RSP from controller
			ioConfirmationOnTransmitData =2,      //awaiting RSP from controller that will incude trailing data
         ioReceivingData = 3,                  //RSP receobved and confirmed, receiving data from controller
         ioTimeOut = 4,                        //communications timed out
         ioCRCError = 5,                       //received CRC error from controller
         ioAbort = 6,                          //ABORT command received
      }

      //delegate notification of data available for publication
      public delegate void StatusAvailable(string pstrData);
      public delegate void ResponseAvailable(int pintEC, string pstrData);
      public delegate void BinDataAvailable(byte pbytData);

      //events supporting delegates
      public event BinDataAvailable EBinDataAvailable;
      public event ResponseAvailable EResponseAvailable;
      public event StatusAvailable EStatusAvailable;

      //constants
      private const byte mcbytNumberOfRetries = 3;             //number of times to retry a failed communications attempt
      
      //communicaions port instance var
      private clsCommPort mobjCommPort;                        //object handling low level communications tasks
      private bool mblnWriteSuccess;                           //indicates successful WRITE to controller
      private bool mblnWaitingForTimeOut;                      //indicates the exception timer is running
      private clsInterProcIO.enuCommsStatus mudtCommsStatus;   //enumerated generic port status value

      private System.Threading.Timer mobjExceptionTimer;       //object handlihng exception timing events
      private TimerCallback timerDelegateException;            //callback for exception timer

      private bool mblnDebug;                                  //true when debugging is being used
      private bool mblnTrace;                                  //true when tracing is being used
      
      //working on IPC side
      private uint mintDataBytesExpected;                      //number of bytes from master
      private uint mintDataBytesReceived;                      //number of bytes received so far

      /// <summary>
      /// destructor
      /// </summary>
      ~clsInterProcIO()
      {
         Dispose();
      }

      /// <summary>
      /// Opens the port at 115200 baud with hardware flow control and hooks its data event; returns
      /// false when the port cannot be opened or any step throws, after logging the reason.
      /// </summary>
      public bool Setup(int pintCOM)
      {
         try
         {
            // A port number of 0 is taken to mean port 2.
            if (pintCOM == 0)
               pintCOM = 2;

            mobjCommPort = new clsCommPort((byte)pintCOM);
            mobjCommPort.EDataAvailable += new clsCommPort.CommPortHandler( OnCommPortDataAvailable);
            mobjCommPort.BaudRate = 115200;
            mobjCommPort.FlowControl = (byte)enuFlowControl.Hardware;
            mobjCommPort.ClearBuffer();
            mobjCommPort.TraceOn = false;
            
            // The timer callback is created once here and reused by every SetExceptionTime call,
            // so Setup must run before any command is sent.
            timerDelegateException = new TimerCallback(this.OnExceptionTimer);
            mblnWaitingForTimeOut = false;

            mobjCommPort.Open();

            // Open can fail without throwing, so the Opened flag is checked as well.
            if (mobjCommPort.Opened == false)
            {
               Utility.LogError("clsInterProcIO.Setup", "Comport not opened");
               return false;
            }
            return true;
         }
         catch (Exception exc)
         {
            Utility.LogError("clsInterProcIO.Setup", exc.Message);
            return false;
         }
      }

      public bool Debug
      {
         get {return mblnDebug;}
         set {mblnDebug = value;}
      }

      public bool Trace
      {
         get {return mblnTrace;}
         set 
         {
            mblnTrace = value;
            // Setting Trace before Setup only stores the flag; it is not pushed to the port here,
            // because Setup turns port tracing off.
            if (mobjCommPort != null)
               mobjCommPort.TraceOn = mblnTrace;
         }
      }

      /// <summary>
      /// dispose of this object
      /// </summary>
      public void Dispose()
      {
         try
         {
            // Nulling the port after disposing makes a repeat call, such as the finalizer after an
            // explicit Dispose, do nothing.
            if (mobjCommPort != null)
            {
               mobjCommPort.Dispose();
               mobjCommPort = null;
            }

         }
         catch (Exception exc)
         {
            Utility.LogError("clsInterProcIO.Dispose", exc.Message);

         }
      }

      /// <summary>
      /// Send a command out the communications port and await the response, publishing events as 
      /// necessary. Commands taking up to 10 seconds to complete can be handled. So if specifying the
      /// timeout, don't exceed 10 seconds !!
      /// </summary>
      /// <param name="pstrCMD"></param>
      /// <param name="pstrParams"></param>
      /// <param name="pbytErrorCode"></param>
      /// <param name="pintTimeOut"></param>
      /// <param name="pintDataBytes"></param>
      /// <returns></returns>
      public bool SendCommand(string pstrCMD, string pstrParams, out byte pbytErrorCode, uint pintTimeOut, uint pintDataBytes, bool pblnWaitForResponse)
      {
         // Builds and writes a "CMD" + command + "<" + params + ">" frame, then, when asked to
         // wait, pumps the message loop until OnCommPortDataAvailable or the timeout timer moves
         // the state on. Error code 128 means success, 4 a timeout waiting for RSP, 5 a timeout
         // waiting for data, 38 an abort, 0xAB no port and 255 anything else.
         try
         {
            //reset the vars
            mintDataBytesReceived = 0;
            // Counters are set before the port check so a stale count from an earlier command
            // never reaches ReceiveData.
            mintDataBytesExpected = pintDataBytes;
            
            //kick out if port did not respond
            if (mobjCommPort == null)
            {
               pbytErrorCode = 0xAB;
               return false;
            }

			   // Frame length is 3 for "CMD", plus '<' and '>', plus the command and parameters;
			   // for "RS" with "12" that gives 5 + 2 + 2 = 9 bytes. Convert.ToByte throws on any
			   // character above 255, which ends in the catch with code 255.
			   byte[] parrBytesToSend = new byte[5 + pstrCMD.Length + pstrParams.Length];
			   //write out command message begin (CMD)
			   parrBytesToSend[0] = Convert.ToByte('C');
            parrBytesToSend[1] = Convert.ToByte('M');
            parrBytesToSend[2] = Convert.ToByte('D');

            //write out command string
            for (int x =3; x<pstrCMD.Length+3; x++)
            {
               parrBytesToSend[x] = Convert.ToByte(pstrCMD[x-3]);
            }

            //write out CMD Params begin
            parrBytesToSend[pstrCMD.Length+3] = Convert.ToByte('<');

            //write out cmd params
			   for (int x =pstrCMD.Length+4; x<pstrCMD.Length+pstrParams.Length+4; x++)
				{
               parrBytesToSend[x] = Convert.ToByte(pstrParams[x-pstrCMD.Length-4]);
				}
			  
            //write out CMD/params terminator
            parrBytesToSend[4 + pstrCMD.Length + pstrParams.Length] = Convert.ToByte('>');


            //determine timeout
            uint intLongestTime;
            // With trailing data the first-stage timeout comes from the frame and data sizes
            // rather than pintTimeOut; a 9-byte frame expecting 2000 bytes gives (9 + 2000) * 0.5
            // = 1004, plus 3000 = 4004 ms.
            if (pintDataBytes > 0)
            {
               //allow half a millisecond per byte plus a fixed overhead
               intLongestTime = (uint)((parrBytesToSend.Length + pintDataBytes)*0.5) + 3000;
            }
            else
            {
                // Timeouts are passed in seconds; 0 selects the 10 second default.
                if (pintTimeOut == 0)
                    intLongestTime = 10000;
                else
                    intLongestTime = pintTimeOut* 1000;
            }

            // Cleared before writing so that only an RSP for this command can set it back to true.
            mblnWriteSuccess = false;
            mobjCommPort.ClearBuffer();

            if (mblnDebug)
            {
               Utility.LogEvent("CMD - " + Utility.ByteArrayToString(parrBytesToSend,0));
            }

            //set flags for second write data stage
				if (pintDataBytes > 0)
            {
               // The state must be set before Write, since the reply can arrive and be handled as
               // soon as the bytes leave.
               mudtCommsStatus = enuCommsStatus.ioConfirmationOnTransmitData;
               //be sure buffer is big enough for incoming data, otherwise IPC.CommsHandler thread will
               //lock when buffer overflow occurs
               if (mobjCommPort.Buffer.Capacity < pintDataBytes + 6)
                  mobjCommPort.Buffer.Capacity = (int)pintDataBytes + 6;
            }
            else
               mudtCommsStatus = enuCommsStatus.ioConfirmationOnTransmit;

            //send command
            mobjCommPort.Write(parrBytesToSend);

            // The loops below spin on Application.DoEvents until the port event handler or the
            // timer callback changes the state, so this method must run on a thread with a message
            // loop.
            if (pblnWaitForResponse == true)
            {
               //set the timeout
               SetExceptionTime(intLongestTime);

               //determine if we need two stage write
               if (pintDataBytes > 0)
               {
                  while (mudtCommsStatus == enuCommsStatus.ioConfirmationOnTransmitData)
                  {
                     Application.DoEvents();
                  }
               }
               else
               {
                  //wait until command transmitted and accepted or fail due to timeout
                  while (mudtCommsStatus == enuCommsStatus.ioConfirmationOnTransmit)
                  {
                     Application.DoEvents();
                  }
               }

               //turn off timeout system
               ResetExceptionTime();
            }
            else
            {
               // Without waiting, success is reported as soon as the frame is written and the
               // reply is left to the status path.
               mudtCommsStatus = enuCommsStatus.ioGeneral;
               pbytErrorCode = 128;
               return true;
            }

            //if first stage failed, exit
            if (mblnWriteSuccess == false)
            {
               // The "RS" command is not logged when it times out.
               if (mudtCommsStatus == enuCommsStatus.ioTimeOut)
               {
                  pbytErrorCode = 4;
                  if (pstrCMD != "RS")
                     Utility.LogEvent("Command timeout1: " + pstrCMD + "/" + Convert.ToString(intLongestTime));
               }
                  
               else if (mudtCommsStatus == enuCommsStatus.ioAbort)
                     pbytErrorCode = 38;
               else
                  pbytErrorCode = 255;

               // Every exit sets the state back to ioGeneral so that later unsolicited input is
               // read as STA messages.
               mudtCommsStatus = enuCommsStatus.ioGeneral;
               mobjCommPort.ClearBuffer();  //added 06/03/05
               return false;
            }
                           
            //find out if we need to stay semaphored for two write confirmation events
            if (pintDataBytes > 0)
            {
               //wait for data to be returned

               //set the timeout
               SetExceptionTime(pintTimeOut == 0 ? 10000 : pintTimeOut*1000);

               //wait for response data
               while (mudtCommsStatus == enuCommsStatus.ioReceivingData)
               {
                  Application.DoEvents();
               }

               //turn off timeout system
               ResetExceptionTime();

               //indicate timeout
               if (mudtCommsStatus == enuCommsStatus.ioTimeOut)
               {
                  // A timeout while receiving data reports 5, distinct from the 4 reported while
                  // awaiting the RSP.
                  pbytErrorCode = 5;
                  mudtCommsStatus = enuCommsStatus.ioGeneral;
                  mobjCommPort.ClearBuffer();  //added 06/03/05
                  return false;
               }

               mudtCommsStatus = enuCommsStatus.ioGeneral;
               mobjCommPort.ClearBuffer();//cleared here to leave txBuffer there for debugging in OnCommPortDataAvailable
               pbytErrorCode = 128;
               return true;

            }
            else
            {
               mudtCommsStatus = enuCommsStatus.ioGeneral;
               pbytErrorCode = 128;
               return true;
            }
            
         }
         catch (Exception exc)
         {
            pbytErrorCode = 255;
            Utility.LogError("clsInterProcIO.SendCommand", exc.Message);
            mudtCommsStatus = enuCommsStatus.ioGeneral;
            return false;
         }
      }

		

		/// <summary>
		/// Same flow and error codes as SendCommand, except the parameters are raw bytes copied as
		/// they are, so values above 127 survive unchanged.
		/// </summary>
		public bool SendBinaryCommand(string pstrCMD, byte[] arrData, out byte pbytErrorCode, uint pintTimeOut, uint pintDataBytes, bool pblnWaitForResponse)
		{
			try
			{
				//reset the vars
				mintDataBytesReceived = 0;
				mintDataBytesExpected = pintDataBytes;
            
				//kick out if port did not respond
				if (mobjCommPort == null)
				{
					pbytErrorCode = 0xAB;
					return false;
				}

				// Frame length is 5 plus the command length plus the data length; a null arrData
				// throws here and returns 255.
				byte[] parrBytesToSend = new byte[5 + pstrCMD.Length + arrData.Length];
				//write out command message begin (CMD)
				parrBytesToSend[0] = Convert.ToByte('C');
				parrBytesToSend[1] = Convert.ToByte('M');
				parrBytesToSend[2] = Convert.ToByte('D');

				//write out command string
				for (int x =3; x<pstrCMD.Length+3; x++)
				{
					parrBytesToSend[x] = Convert.ToByte(pstrCMD[x-3]);
				}

				//write out CMD Params begin
				parrBytesToSend[pstrCMD.Length+3] = Convert.ToByte('<');

				//write out cmd params
				for (int x =pstrCMD.Length+4; x<pstrCMD.Length+arrData.Length+4; x++)
				{
					parrBytesToSend[x] = arrData[x-pstrCMD.Length-4];
				}
			  
				//write out CMD/params terminator
				parrBytesToSend[4 + pstrCMD.Length + arrData.Length] = Convert.ToByte('>');


				//determine timeout
				uint intLongestTime;
				// Unlike SendCommand, this timeout counts only the bytes sent, plus 5000 ms; a
				// 1000-byte frame gives 500 + 5000 = 5500 ms.
				if (pintDataBytes > 0)
				{
					//allow half a millisecond per byte sent plus a fixed overhead
					intLongestTime = (uint)(parrBytesToSend.Length*0.5) + 5000;
				}
				else
				{
					if (pintTimeOut == 0)
						intLongestTime = 10000;
					else
						intLongestTime = pintTimeOut* 1000;
				}

				mblnWriteSuccess = false;
				mobjCommPort.ClearBuffer();

				if (mblnDebug)
				{
					Utility.LogEvent("CMD - " + Utility.ByteArrayToString(parrBytesToSend,0));
				}

				//set flags for second write data stage
				if (pintDataBytes > 0)
				{
					mudtCommsStatus = enuCommsStatus.ioConfirmationOnTransmitData;
					//be sure buffer is big enough for incoming data, otherwise IPC.CommsHandler thread will
					//lock when buffer overflow occurs
					if (mobjCommPort.Buffer.Capacity < pintDataBytes + 6)
						mobjCommPort.Buffer.Capacity = (int)pintDataBytes + 6;
				}
				else
					mudtCommsStatus = enuCommsStatus.ioConfirmationOnTransmit;

				//send command     
				mobjCommPort.Write(parrBytesToSend);

				if (pblnWaitForResponse == true)
				{
					//set the timeout
					SetExceptionTime(intLongestTime);

					//determine if we need two stage write
					if (pintDataBytes > 0)
					{
						while (mudtCommsStatus == enuCommsStatus.ioConfirmationOnTransmitData)
						{
							Application.DoEvents();
						}
					}
					else
					{
						//wait until command transmitted and accepted or fail due to timeout
						while (mudtCommsStatus == enuCommsStatus.ioConfirmationOnTransmit)
						{
							Application.DoEvents();
						}
					}

					//turn off timeout system
					ResetExceptionTime();

					if (mblnDebug)
					{
						Utility.LogEvent("Out of loop, mudtCommsStatus="+mudtCommsStatus);
					}
				}
				else
				{
					mudtCommsStatus = enuCommsStatus.ioGeneral;
					pbytErrorCode = 128;
					return true;
				}

				//if first stage failed, exit
				if (mblnWriteSuccess == false)
				{
					if (mudtCommsStatus == enuCommsStatus.ioTimeOut)
						pbytErrorCode = 4;
					else if (mudtCommsStatus == enuCommsStatus.ioAbort)
						pbytErrorCode = 38;
					else
						pbytErrorCode = 255;

					mudtCommsStatus = enuCommsStatus.ioGeneral;

					mobjCommPort.ClearBuffer();  //added 06/03/05

					return false;
				}
                           
				//find out if we need to stay semaphored for two write confirmation events
				if (pintDataBytes > 0)
				{
					//wait for data to be returned

					//set the timeout
					SetExceptionTime(pintTimeOut == 0 ? 10000 : pintTimeOut*1000);

					//wait for response data
					while (mudtCommsStatus == enuCommsStatus.ioReceivingData)
					{
						Application.DoEvents();
					}

					//turn off timeout system
					ResetExceptionTime();

					//indicate timeout
					if (mudtCommsStatus == enuCommsStatus.ioTimeOut)
					{
						pbytErrorCode = 5;
						mudtCommsStatus = enuCommsStatus.ioGeneral;
						mobjCommPort.ClearBuffer();  //added 06/03/05
						return false;
					}

					mudtCommsStatus = enuCommsStatus.ioGeneral;
					mobjCommPort.ClearBuffer();//cleared here to leave txBuffer there for debugging in OnCommPortDataAvailable
					pbytErrorCode = 128;
					return true;

				}
				else
				{
					mudtCommsStatus = enuCommsStatus.ioGeneral;
					pbytErrorCode = 128;
					return true;
				}
            
			}
			catch (Exception exc)
			{
				pbytErrorCode = 255;
				Utility.LogError("clsInterProcIO.SendCommand", exc.Message);
				mudtCommsStatus = enuCommsStatus.ioGeneral;
				return false;
			}
		}


		/// <summary>
      /// Send the response back to the control, including any data string
      /// </summary>
      /// <param name="pintErrorCode"></param>
      /// <param name="parrResponse"></param>
      /// <returns></returns>
      public bool SendResponse(int pintErrorCode, string parrResponse)
      {
         // Writes an "RSP" frame: the header, one error-code byte, then '<', the text and '>'.
         // Returns false and logs when the port is null or a character does not fit in a byte.
         try
         {
            if (mblnDebug)
            {
               Utility.LogEvent("RSP: " + pintErrorCode.ToString() + ", " + parrResponse);
            }

            //find out how many chars to be written
            ushort intResponseLength = (ushort)(parrResponse.Length);

            // Six bytes are overhead: three header bytes, the error code, '<' and '>'. An empty
            // response gives a 6-byte frame.
            byte[] parrBytesToSend = new byte[6 + intResponseLength];

            //write response header
            parrBytesToSend[0] = Convert.ToByte('R');
            parrBytesToSend[1] = Convert.ToByte('S');
            parrBytesToSend[2] = Convert.ToByte('P');

            // Only the low byte of the error code is sent.
            parrBytesToSend[3] = (byte)pintErrorCode; 

            //write out RSP Params begin
            parrBytesToSend[4] = Convert.ToByte('<');

            //write response data
            for (int x = 5; x<intResponseLength+5; x++)
            {
               parrBytesToSend[x] = Convert.ToByte(parrResponse[x-5]);
            }

            //write out RSP/params terminator
            parrBytesToSend[intResponseLength + 5] = Convert.ToByte('>');


            mobjCommPort.Write(parrBytesToSend);

            return true;
         }
         catch (Exception exc)
         {
            Utility.LogError("clsInterProcIO.SendResponse", exc.Message);
            return false;
         }
      }
      
    
      /// <summary>
      /// this is an event handler which handles data coming in on the comm port. This is only used for the MCU port
      /// The data coming in from the IPC port is handled when the first listencomport is opened
      /// </summary>
      private void OnCommPortDataAvailable()
      {
         // Raised by the port when input arrives. The current state decides how the buffered bytes
         // are read: as an RSP, as an RSP followed by data, as raw data, or as an STA message.
         try
         {
            //kick out if no port
            if (mobjCommPort == null)
            {
               return;
            }

            string strBuffer = "";
            int intErrorCode=0;
            switch (mudtCommsStatus)
            {
               //awaiting RSP from MCU after having sent a CMD 
               case enuCommsStatus.ioConfirmationOnTransmit:

                  // A null result means no complete RSP is available yet; the state is left
                  // unchanged so a later event can try again.
                  strBuffer = mobjCommPort.ReadRSP(out intErrorCode);
                  if (strBuffer != null)
                  {
                     //is the response ok
                     if ((intErrorCode==128))
                     {
                        //indicate 
                        mblnWriteSuccess = true;

                        //return to default mode
                        mudtCommsStatus = enuCommsStatus.ioGeneral;

                        //send to control
                        if (EResponseAvailable != null)
                           EResponseAvailable(intErrorCode, strBuffer);
                     }
                     else if ((intErrorCode==38))
                     {
                        // Error 38 ends the wait with the abort state, which SendCommand maps to
                        // error code 38.
                        mudtCommsStatus = enuCommsStatus.ioAbort;
                     }
                     else
                     {
                        // Any other code ends the wait without mblnWriteSuccess, so SendCommand
                        // returns 255.
                        mudtCommsStatus = enuCommsStatus.ioCRCError;
                        Utility.LogEvent("MCU Error Code: " + intErrorCode.ToString());
                     }
                  }
                  break;

               //awaiting RSP from MCU after having sent a CMD, followed by data
               case enuCommsStatus.ioConfirmationOnTransmitData:

                  //we need to get past the RSP header first
                  if (mobjCommPort.ReadRSPOnly(out intErrorCode)==true)
                  {
                     //is the response, regardless of data, ok
                     if ((intErrorCode==128))
                     {
                        //indicate 
                        mblnWriteSuccess = true;

                        //indicate awaiting data, (occurs only when we expect response with two write events, such as CT)
                        if (mintDataBytesExpected>0)
                        {
                           // Bytes that came in with the RSP are read at once, because no further
                           // port event may arrive for them.
                           mudtCommsStatus = enuCommsStatus.ioReceivingData;

                           ReceiveData();
                        }
                        else
                        {
                           //return to default mode
                           mudtCommsStatus = enuCommsStatus.ioGeneral;

                           //send to control
                           if (EResponseAvailable != null)
                              EResponseAvailable(intErrorCode, null);
                        }
                     }
                     else if ((intErrorCode==38))
                     {
                        mudtCommsStatus = enuCommsStatus.ioAbort;
                     }
                     else
                     {
                        mudtCommsStatus = enuCommsStatus.ioCRCError;
                        Utility.LogEvent("MCU Error Code: " + intErrorCode.ToString());
                     }
                  }
                  break;

               //receiving data
               case enuCommsStatus.ioReceivingData:	
                  ReceiveData();
                  break;

               //awaiting STA message, passed up to control immediately. For streaming if any
               //STA messages are introduced
            case enuCommsStatus.ioGeneral:
               if (mblnDebug)
               {
                  Utility.LogEvent("Checking STA...");
               }
               strBuffer = mobjCommPort.ReadSTA();
               if (strBuffer!=null)
               {
                  if (mblnDebug)
                  {
                     Utility.LogEvent("STA Available");
                  }
                  if (EStatusAvailable != null)
                     EStatusAvailable(strBuffer);
               }
               break;
            }
            
         }
         catch (Exception exc)
         {
             Utility.LogError("clsInterProcIO.OnCommPortDataAvailable", exc.Message);
         }
      }

      /// <summary>
      /// take data from the raw port and pass it on, indicating when all expected data has arrived
      /// </summary>
      private void ReceiveData()
      {
         // Publishes each buffered byte and, once the expected count is reached, returns to
         // ioGeneral and reports 128 once. Bytes beyond the expected count are not published.
         byte bytData;
         while (mintDataBytesReceived < mintDataBytesExpected && mobjCommPort.ReadByteFromBuffer(out bytData)==true)
         {
            mintDataBytesReceived++;
            if (EBinDataAvailable != null)
               EBinDataAvailable(bytData);

            //indicate complete reception
            if (mintDataBytesReceived >= mintDataBytesExpected)
            {
               //return to default mode
               mudtCommsStatus = enuCommsStatus.ioGeneral;

               //send to control
               if (EResponseAvailable != null)
                  EResponseAvailable(128, null);
            }
         }
      }

      /// <summary>
      /// set a timer for the passed period. When the timer expires, the communications is deemed to have timed 
      /// out and the controller can handle that condition
      /// </summary>
      /// <param name="pintMSecs"></param>
      private void SetExceptionTime(uint pintMSecs)
      {
         // Starts the timeout timer; the wait loops in the send methods end when OnExceptionTimer
         // sets ioTimeOut.
         try
         {
            //if we're in debug mode, set time to a min of 5 seconds
            if (mblnDebug)
            {
               // In debug mode the timeout is at least 5000 ms, because logging each line sleeps
               // for 100 ms.
               if (pintMSecs < 5000)
                  pintMSecs = 5000;
            }
            else
            {
               //set timeout units to be at least 700 millisecs
               if (pintMSecs < 700)
                  pintMSecs = 700; 
            }

            mblnWaitingForTimeOut = true;
            // The first tick fires after pintMSecs and then every 100 s until disposed; later
            // ticks do nothing because the callback clears mblnWaitingForTimeOut.
            mobjExceptionTimer = new System.Threading.Timer(timerDelegateException, null, pintMSecs, 100000);
         }
         catch (Exception exc)
         {
            // If the timer cannot be created, the state is set to a timeout so the wait loop does
            // not spin forever.
            mudtCommsStatus = enuCommsStatus.ioTimeOut;
            Utility.LogError("clsInterProcIO.SetExceptionTimer", exc.Message);
         }
      }

      /// <summary>
      /// reset the exception timer
      /// </summary>
      private void ResetExceptionTime()
      {
         try
         {
            // Cleared before Dispose so a tick already running on a pool thread does not overwrite
            // the state set by the reply.
            mblnWaitingForTimeOut = false;
            if (mobjExceptionTimer != null)
               mobjExceptionTimer.Dispose();	
         }
         catch (Exception exc)
         {
            Utility.LogError("clsInterProcIO.ResetExceptionTime", exc.Message);
         }
      }

      /// <summary>
      /// callback from host when the timer expires caused by communications timing out
      /// </summary>
      /// <param name="state"></param>
      protected void OnExceptionTimer(object state)
      {
         try
         {
            // The flag guards against a tick that arrives after the wait has finished.
            if (mblnWaitingForTimeOut == true)
            {
                mudtCommsStatus = enuCommsStatus.ioTimeOut;
               mblnWaitingForTimeOut = false;

            }
         }
         catch (Exception exc)
         {
            mudtCommsStatus = enuCommsStatus.ioTimeOut;
             Utility.LogError("clsInterProcIO.OnExceptionTimer", exc.Message);
         }
      }

   }
}
