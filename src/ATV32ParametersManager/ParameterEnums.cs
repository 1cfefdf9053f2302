namespace ATV32ParametersManager
{
    /// <summary>
    /// Raw drive values of the enumerated parameters; the model data labels the same values.
    /// </summary>
    public static class ParameterEnums
    {
        public enum ADC_PARAMETER_VALUES { NO = 0, YES = 1, CT = 2 }

        public enum HMIS_PARAMETER_VALUES { TUN = 0, DCB = 1, RDY = 2, NST = 3, RUN = 4, ACC = 5, DEC = 6, CLI = 7, FST = 8, FLU = 9, NLP = 10, STO = 11 }

        public enum TUN_PARAMETER_VALUES { NO = 0, YES = 1, DONE = 2 }

        public enum FLU_PARAMETER_VALUES { FNC = 0, FCT = 1, FNO = 2 }

        public enum PSLIN_PARAMETER_VALUES { NO = 0, LI1 = 1, LI2 = 2, LI3 = 3, LI4 = 4, LI5 = 5, LI6 = 6 }

        public enum TCC_PARAMETER_VALUES { C2 = 0, C3 = 1 }
    }
}
