/*
 * Writes, verifies, or reads back a 32-bit AutoBoot value held as four single-byte registers at
 * consecutive addresses starting at AutoBootRegisterAddress0, with the lowest byte at the base
 * address. Run splits AutoBootRegister into _autoBootRegisterData first. VerifyAutoBootRegister
 * then compares each masked device byte against those cached bytes, so verification depends on Run
 * having filled the cache in the same call. Validate adds an error when bit 0 is set while bit 4
 * of the shared NonVolatileConfReg4 is set.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxAutoBootRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoFpgaV04 _api;
        AlgoS28HAlgorithmSettings _parms;

        /// <summary>
        /// Expected bytes, with index 0 holding bits 7-0. The array is rebuilt at the start of
        /// every Run and overwritten by the None branch with device bytes.
        /// </summary>
        byte[] _autoBootRegisterData;

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "AutoBoot Register"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        [Configurable(name: "AutoBoot Register - Enable",
                      access: ConfigurationAccess.RegisterRun,
                      description: "Enables the AutoBoot Register Operation")]
        public bool Enabled { get; set; }

        [Configurable(name: "AutoBoot Register (Bit: 31-0)",
                     access: ConfigurationAccess.RegisterBank, preferredUi: ConfigurationPresentation.Hex | ConfigurationPresentation.TextLarge,
                      description: "See Notes for more info... ")]
        [DependentConfigurable("AutoBoot Register - Enable", Condition.Equals, true)]
        public uint AutoBootRegister { get; set; }

        /// <summary>
        /// initValue defaults to 0x01, so a default instance has bit 0 set and is subject to the
        /// Warp check in Validate.
        /// </summary>
        public AlgoS28HxAutoBootRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter, uint initValue = 0x01)
        {
            _api = api;
            _parms = parameter;

            AutoBootRegister = initValue;
        }

        public void Run()
        {
          
            // Labels for log and error messages, indexed the same way as the byte array, so index
            // 0 is "(7-0)".
            string[] byteNum = new string[4] { "(7-0)", "(15-8)", "(23-16)", "(31-24)" };

            _autoBootRegisterData = new byte[4];
            // This is a little-endian split. Example: 0x12345678 gives 0x78, 0x56, 0x34, 0x12 for
            // indexes 0 to 3.
            for (int i = 0; i < 4; i++)
            {
                _autoBootRegisterData[i] = (byte)((AutoBootRegister >> (8 * i)) & 0xFF);
            }

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    //Write

                   SQspiCommandParameters cmd = new SQspiCommandParameters("Write Auto Boot Register",
                                        (byte)QspiCommand.Write.WriteRegisterS25SQspi, //command
                                        (byte)QspiCommand.NumberOfLunes.One,   //lanes
                                        (byte)QspiCommand.TransmitMode.SingleSpi,  //transmit
                                        (byte)QspiCommand.ReceiveMode.Disabled, //receive
                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,  //normal
                                        (byte)QspiCommand.ClockMode.Mode0,  //mode 0
                                        (byte)QspiCommand.SecurityProtectionMode.Legacy,
                                        (byte)QspiCommand.DataState.Zero, 
                                        (byte)QspiCommand.Poll.True,
                                        0xFFFFFFFE,
                                        0x00000000,
                                        0xFFFFFF9F);

                    // Each byte goes to base address plus index. The first failed write throws,
                    // leaving earlier bytes already written and later ones untouched.
                    for (uint index = 0; index < 4; index++)
                    {
                        spiApiResponse response = _api.WriteCmdFifoData(cmd, (uint)(QspiCommand.AutoBootRegister.AutoBootRegisterAddress0 + index), new byte[] { _autoBootRegisterData[index] }, true, true);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.RegisterFail, $"Failed to write Auto Boot Register {byteNum[index]} - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                        }
                    }
                    // Verification runs once, after all four writes have succeeded.
                    VerifyAutoBootRegister();
                    break;
                case JobOperation.Verify:
                    VerifyAutoBootRegister();
                    break;
                
                // None only reads and logs. It overwrites the cached bytes with what it reads,
                // so a later VerifyAutoBootRegister on this instance compares against the device.
                case JobOperation.None:
                
                    //Verify
                    SQspiCommandParameters cmdRead = new SQspiCommandParameters("Read Auto Boot Register",
                                                                        (byte)QspiCommand.Read.ReadRegisterS25SQspi,  //6x is normal mode
                                                                        (byte)QspiCommand.NumberOfLunes.Zero, // Number of lanes
                                                                        (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                        (byte)QspiCommand.ReceiveMode.Disabled,  //8bit instruction, 8 Dummy clocks, data 
                                                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                        (byte)QspiCommand.ClockMode.Mode0);

                    for (uint index = 0; index < 4; index++)
                    {
                        // Each read targets base address plus index and returns one byte, taken
                        // from autoBootRegister[0].
                        spiApiResponse response = _api.ReadDataFifo(cmdRead, (uint)(QspiCommand.AutoBootRegister.AutoBootRegisterAddress0 + index), (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] autoBootRegister);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.VerifyFail, $"Fail to Read AutoBoot Register");
                        }

                        Logger.Info($"Read - Auto Boot Register {byteNum[index]}: { autoBootRegister[0]:X2} ");
                        _autoBootRegisterData[index] = autoBootRegister[0];

                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the four bytes back at the same addresses and ANDs each with
        /// _parms.AutoBootMask[index] before comparing. The expected byte is not masked, so any
        /// expected bit outside the mask makes the check fail. Example: mask 0x0F, expected 0x01,
        /// device 0xF1 gives 0xF1 &amp; 0x0F = 0x01, which passes.
        /// </summary>
        void VerifyAutoBootRegister()
        {
            string[] byteNum = new string[4] { "(7-0)", "(15-8)", "(23-16)", "(31-24)" };
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read AutoBoot Register",
                                       (byte)QspiCommand.Read.ReadRegisterS25SQspi, //6x is normal mode
                                       (byte)QspiCommand.NumberOfLunes.Zero, // Number of lanes
                                       (byte)QspiCommand.TransmitMode.SingleSpi,
                                       (byte)QspiCommand.ReceiveMode.Disabled,  //8bit instruction, 8 Dummy clocks, data 
                                       (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                       (byte)QspiCommand.ClockMode.Mode0);

            for (uint index = 0; index < 4; index++)
            {

                if (_api.ReadDataFifo(cmd, (uint)(QspiCommand.AutoBootRegister.AutoBootRegisterAddress0 + index), (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] autoBootRegister).Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyFail, $"Fail to Read AutoBoot Register - Address: {(uint)(QspiCommand.AutoBootRegister.AutoBootRegisterAddress0 + index):X}");
                }

                if (_autoBootRegisterData[index] != (autoBootRegister[0] & _parms.AutoBootMask[index]))
                {
                    throw new ViperException(ErrorCodes.AnalyzeFail, $"Auto Boot Register {byteNum[index]} - Expected:0x{_autoBootRegisterData[index]:X2} - Actual:0x{autoBootRegister[0]:X2} ");
                }
                // The logged value is the unmasked device byte, so it can differ from the expected
                // value in masked-off bits.
                Logger.Info($"Auto Boot Register {byteNum[index]}: {autoBootRegister[0]:X2}");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Bit 0 of the AutoBoot value together with bit 4 (0x10) of NonVolatileConfReg4 adds
            // error 151. The configuration value comes from the shared Ref block, so the result
            // depends on what it holds when Validate runs.
            if (((AutoBootRegister & 0x01) == 0x01) && (((_parms.Ref.NonVolatileConfReg4 & (1 << 4)) != 0)))
            {
                errors.Add(new DriverValidationError(151, "Warp function (Configuration register 4) must be disabled for Auto Boot"));
            }
            return false;
        }

        /// <summary>
        /// Test returns false, and the four data-exchange members below return null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
