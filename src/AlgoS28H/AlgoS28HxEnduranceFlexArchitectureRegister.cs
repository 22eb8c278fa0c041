/*
 * Writes, verifies or reads nine endurance flex architecture register bytes on the device,
 * depending on the job operation. The constructor seeds nine configurable properties from the
 * settings' mask array. Validate copies them into the reference settings and rejects bits outside
 * each field's width. Run packs them into _enduranceValue, where each index lines up with one
 * entry in the address, label and mask tables. Program writes each byte and then reads all of them
 * back, Verify only reads back, and None reads each byte into _enduranceValue and logs it under
 * the settings mask.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    [Serializable] //Used in algo setup
    public class AlgoS28HxEnduranceFlexArchitectureRegister : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS28HAlgorithmSettings _parms;
        /// <summary>
        /// Rebuilt by every Run from the current property values; VerifyEnduranceFlexArchitecture
        /// compares against it, so it is called only from Run after the array is filled.
        /// </summary>
        private byte[] _enduranceValue;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => true;

        public string Name => "Endurance Flex Architecture Registers";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// Each selection property below is shown only while this is true, through its
        /// DependentConfigurable condition.
        /// </summary>
        [Configurable("Endurance Flex Architecture Registers - Enable", ConfigurationAccess.TestProgram, "Enables the Endurance Flex Architecture Registers Operation")]        
        public bool Enabled { get; set; }

        /// <summary>
        /// Lower and Upper pairs split one selection into bits 7:0 and 10:8, while selection 0 has
        /// only bits 1:0; Validate enforces these widths with masks 0xFF, 0x07 and 0x03.
        /// </summary>
        [Configurable("Endurance Flex Architecture Selection 0 [1:0] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg0Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 1 [7:0] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg1Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 1 [10:8] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg1Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 2 [7:0] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg2Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 2 [10:8] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg2Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 3 [7:0] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg3Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 3 [10:8] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg3Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 4 [7:0] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg4Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 4 [10:8] (OTP)", ConfigurationAccess.Engineering,
                       "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
        [DependentConfigurable("Endurance Flex Architecture Registers - Enable", Condition.EqualTo, true)]
        public byte EnduranceFlexArchitectReg4Upper { get; set; }

        public AlgoS28HxEnduranceFlexArchitectureRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // Defaults come from EnduranceFlexArchitectureMasks indices 0 to 8, in the same order
            // as the properties, addresses and labels in Run.
            EnduranceFlexArchitectReg0Lower = _parms.EnduranceFlexArchitectureMasks[0];

            EnduranceFlexArchitectReg1Lower = _parms.EnduranceFlexArchitectureMasks[1];
            EnduranceFlexArchitectReg1Upper = _parms.EnduranceFlexArchitectureMasks[2];

            EnduranceFlexArchitectReg2Lower = _parms.EnduranceFlexArchitectureMasks[3];
            EnduranceFlexArchitectReg2Upper = _parms.EnduranceFlexArchitectureMasks[4];

            EnduranceFlexArchitectReg3Lower = _parms.EnduranceFlexArchitectureMasks[5];
            EnduranceFlexArchitectReg3Upper = _parms.EnduranceFlexArchitectureMasks[6];

            EnduranceFlexArchitectReg4Lower = _parms.EnduranceFlexArchitectureMasks[7];
            EnduranceFlexArchitectReg4Upper = _parms.EnduranceFlexArchitectureMasks[8];
        }

        //Run --- Derived from IRun Interface Class
        public void Run()
        {
            _enduranceValue = new byte[9];
            _enduranceValue[0] = EnduranceFlexArchitectReg0Lower;    // (1:0) Only

            _enduranceValue[1] = EnduranceFlexArchitectReg1Lower;    // (7:0)
            _enduranceValue[2] = EnduranceFlexArchitectReg1Upper;    // (10:8)

            _enduranceValue[3] = EnduranceFlexArchitectReg2Lower;    // (7:0)
            _enduranceValue[4] = EnduranceFlexArchitectReg2Upper;    // (10:8)

            _enduranceValue[5] = EnduranceFlexArchitectReg3Lower;    // (7:0)
            _enduranceValue[6] = EnduranceFlexArchitectReg3Upper;    // (10:8)

            _enduranceValue[7] = EnduranceFlexArchitectReg4Lower;    // (7:0)
            _enduranceValue[8] = EnduranceFlexArchitectReg4Upper;    // (10:8)

            // Index i in these addresses, the offset labels, _enduranceValue and the settings mask
            // array always refers to the same register byte.
            uint[] configRegisterAddress = { 0x000050, //0
                                              0x000052, 0x000053,    //1
                                              0x000054, 0x000055,    //2
                                              0x000056, 0x000057,    //3
                                              0x000058, 0x000059 };   //4

            string[] offset = { "0 (1-0)",
                                "1 (7-0)", "1 (10-8)",
                                "2 (7-0)", "2 (10-8)",
                                "3 (7-0)", "3 (10-8)",
                                "4 (7-0)", "4 (10-8)" };

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The command settings are built once and reused for all nine writes. Each
                    // write sends one byte to its own address, and the loop stops at the first
                    // failed response, reporting its status value.
                    SQspiCommandParameters wrarParameters = new SQspiCommandParameters("Write Endurance Flex Architecture", (byte)S25FlCommands.WRAR,
                         (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, 4, 0, 0,
                         5, 6, 0xFFFFFFFE, 0, 0xFFFFFF9F);

                    for (int idx = 0; idx < 9; idx++)
                    {
                        spiApiResponse wrarResponse = _api.WriteCmdFifoData(wrarParameters, configRegisterAddress[idx],
                            new byte[] { _enduranceValue[idx] },
                             true, true);

                        if (wrarResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.FpgaJobFailed, $" Failed to write Endurance Flex Architecture Register {offset[idx]} - Status:0x{wrarResponse.ResponseValue:X8}");
                        }
                    }

                    // Read-back runs only after all nine writes succeed.
                    VerifyEnduranceFlexArchitecture();
                    break;
                case JobOperation.Verify:
                    VerifyEnduranceFlexArchitecture();
                    break;
                case JobOperation.None:
                    SQspiCommandParameters readParameters = new SQspiCommandParameters("Read Endurance Flex Architecture Register", (byte)S25FlCommands.RDAR,
                           (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, 4, 0, 8
                           );

                    for (int idx = 0; idx < 9; idx++)
                    {
                        // A failed read throws before rxBuffer is indexed, so rxBuffer[0] is read
                        // only on success.
                        if (_api.ReadDataFifo(readParameters, configRegisterAddress[idx], 1, 1, out byte[] rxBuffer).Fail)
                        {
                            throw new ViperException(ErrorCodes.FpgaJobFailed, $" Failed to read Endurance Flex Architecture Register {offset[idx]}");
                        }
                        // The logged value is masked, but _enduranceValue keeps the raw byte,
                        // including any bits outside the mask.
                        Logger.Info($"Read - Endurance Flex Architecture Register {offset[idx]}: {rxBuffer[0] & _parms.EnduranceFlexArchitectureMasks[idx]:X2}");
                        _enduranceValue[idx] = rxBuffer[0];
                    }
                    break;
            }
        }

        /// <summary>
        /// Each readback is masked by the settings mask for its index and compared with
        /// _enduranceValue. For example, with mask 0x07, expected 0x05 and readback 0xFD, 0xFD
        /// &amp; 0x07 = 0x05, so the check passes.
        /// </summary>
        private void VerifyEnduranceFlexArchitecture()
        {
            string[] offset = { "0 (1-0)",
                                "1 (7-0)", "1 (10-8)",
                                "2 (7-0)", "2 (10-8)",
                                "3 (7-0)", "3 (10-8)",
                                "4 (7-0)", "4 (10-8)" };
            uint[] configRegisterAddress = { 0x000050, //0
                                              0x000052, 0x000053,    //1
                                              0x000054, 0x000055,    //2
                                              0x000056, 0x000057,    //3
                                              0x000058, 0x000059 };   //4
            SQspiCommandParameters readParameters = new SQspiCommandParameters("Read Endurance Flex Architecture Register", (byte)S25FlCommands.RDAR,
                   (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, (byte)QspiDeviceWidth.Single, 4, 0, 8);

            for (uint idx = 0; idx < 9; idx++)
            {
                if (_api.ReadDataFifo(readParameters, configRegisterAddress[idx], 1, 1, out byte[] rxBuffer).Fail)
                {
                    throw new ViperException(ErrorCodes.FpgaJobFailed, $" Failed to read Endurance Flex Architecture Register {offset[idx]}");
                }
                if ((rxBuffer[0] & _parms.EnduranceFlexArchitectureMasks[idx]) != _enduranceValue[idx])
                {
                    throw new ViperException(ErrorCodes.FailedOutputVerification, $"Endurance Flex Architecture Register {offset[idx]}  - Expected:0x{_enduranceValue[idx]:X2} - Actual:0x{rxBuffer[0]:X2}");
                }
                Logger.Info($"Endurance Flex Architecture Register {offset[idx]}: {rxBuffer[0]:X2}");
            }
        }

        /// <summary>
        /// Copies the nine properties into the reference settings before checking them, so the
        /// copies are made even when the check then throws.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            //Assigning the default setting
            _parms.Ref.EnduranceFlexArchitectReg0Lower = EnduranceFlexArchitectReg0Lower;

            _parms.Ref.EnduranceFlexArchitectReg1Lower = EnduranceFlexArchitectReg1Lower;
            _parms.Ref.EnduranceFlexArchitectReg1Upper = EnduranceFlexArchitectReg1Upper;

            _parms.Ref.EnduranceFlexArchitectReg2Lower = EnduranceFlexArchitectReg2Lower;
            _parms.Ref.EnduranceFlexArchitectReg2Upper = EnduranceFlexArchitectReg2Upper;

            _parms.Ref.EnduranceFlexArchitectReg3Lower = EnduranceFlexArchitectReg3Lower;
            _parms.Ref.EnduranceFlexArchitectReg3Upper = EnduranceFlexArchitectReg3Upper;

            _parms.Ref.EnduranceFlexArchitectReg4Lower = EnduranceFlexArchitectReg4Lower;
            _parms.Ref.EnduranceFlexArchitectReg4Upper = EnduranceFlexArchitectReg4Upper;

            //checking if reserved bits are raised
            byte[] mask = { 0x03,   //0
                           0xFF, 0x07,         //1
                           0xFF, 0x07,         //2
                           0xFF, 0x07,         //3
                           0xFF, 0x07 };        //4

            string[] offset = { "0",
                                "1 (7-0)", "1 (10-8)",
                                "2 (7-0)", "2 (10-8)",
                                "3 (7-0)", "3 (10-8)",
                                "4 (7-0)", "4 (10-8)" };

            byte[] values = { EnduranceFlexArchitectReg0Lower, EnduranceFlexArchitectReg1Lower, EnduranceFlexArchitectReg1Upper, EnduranceFlexArchitectReg2Lower, EnduranceFlexArchitectReg2Upper,
                              EnduranceFlexArchitectReg3Lower, EnduranceFlexArchitectReg3Upper, EnduranceFlexArchitectReg4Lower, EnduranceFlexArchitectReg4Upper };
            // A value passes only if OR-ing in its mask leaves the mask unchanged, meaning no bit
            // outside it is set: 0x05 with mask 0x07 gives 0x07 and passes, while 0x09 gives 0x0F
            // and throws RangeOutOfRange.
            for (uint idx = 0; idx < 9; idx++)
            {
                if ((values[idx] | mask[idx]) != mask[idx])
                {
                    throw new ViperException(ErrorCodes.RangeOutOfRange, $"Error for Endurance Flex Architecture Register {offset[idx]}, Mask for register is 0x {mask[idx]:X}");
                }
            }

            // Returns false even when all nine values pass; problems surface only as the
            // exception, never through errors.
            return false;
        }

        /// <summary>
        /// Adds no errors and returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put return null and do not read their arguments.
        /// </summary>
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
