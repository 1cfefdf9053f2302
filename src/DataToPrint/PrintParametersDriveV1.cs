using DD.SysDev.Architecture;
using DD.SysDev.Device;

namespace ATV32DriveV1DeviceServices.DataToPrint
{
    /// <summary>
    /// Class PrintParametersDriveV1
    /// </summary>
    public class PrintParametersDriveV1 : GetParameterTableToPrint
    {

        public PrintParametersDriveV1(DeviceBrick serviceOwner) : base(serviceOwner) { }

        /// <summary>
        /// Maps a document variable to a column name of the element's data source. It returns null
        /// for variables with no column and for element paths under neither prefix.
        /// </summary>
        protected override string GetFdtDocumentVariableMapping(eFdtDocVariable fdtDocVariable)
        {
            string variableValue = null;

            // Matching is by path prefix, so every data source below this group uses the parameter
            // columns.
            if (m_elementToPrint.Path.StartsWith("MDL#DeviceParameters|GRP#ParametersListDataSources"))
            {
                switch (fdtDocVariable)
                {
                    case eFdtDocVariable.CodeVariable:
                        variableValue = "Code";
                        break;
                    case eFdtDocVariable.LabelVariable:
                        variableValue = "LongLabel";
                        break;
                    case eFdtDocVariable.ValueVariable:
                        variableValue = "ActiveConfValue";
                        break;
                    case eFdtDocVariable.MinValueVariable:
                        variableValue = "MinValue";
                        break;
                    case eFdtDocVariable.MaxValueVariable:
                        variableValue = "MaxValue";
                        break;
                    case eFdtDocVariable.ModifiedVariable:
                        variableValue = "Modified";
                        break;
                    default:
                        variableValue = null;
                        break;
                }
            }
            else if (m_elementToPrint.Path.StartsWith("MDL#DeviceParameters|GRP#FaultDataSources"))
            {
                switch (fdtDocVariable)
                {
                    case eFdtDocVariable.CodeVariable:
                        variableValue = "Code";
                        break;
                    case eFdtDocVariable.LabelVariable:
                        variableValue = "LongLabel";
                        break;
                    case eFdtDocVariable.ValueVariable:
                        // Board entries share the fault prefix and are told apart by this longer
                        // prefix. They print no Value column and use Status in the Modified slot
                        // instead.
                        if (!m_elementToPrint.Path.StartsWith("MDL#DeviceParameters|GRP#FaultDataSources|GRP#FaultDataSources.TVFault.Board")) // ignore the Slot board special service
                        {
                            variableValue = "Value";
                        }
                        break;
                    case eFdtDocVariable.ModifiedVariable:
                        if (m_elementToPrint.Path.StartsWith("MDL#DeviceParameters|GRP#FaultDataSources|GRP#FaultDataSources.TVFault.Board"))  // ignore the other
                        {
                            variableValue = "Status";
                        }
                        break;
                    default:
                        variableValue = null;
                        break;
                }
            }
            return variableValue;
        }
    }
}
