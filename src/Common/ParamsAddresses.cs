/*
 * Holds two parallel arrays, parameters and their ushort addresses, where a null parameter slot is
 * a free entry. Removal frees a slot in place by nulling the parameter and zeroing its address.
 * Adding fills the first free slot; otherwise it grows both arrays to the new count if the
 * optional maximum allows.
 */
using System;

using ParametersManager.Valorizations.Parameters;

namespace ATV32DriveV1DeviceServices.Common
{
    class ParamsAddresses
    {
        private ushort[] addresses;
        private IParameter[] parameters;
        private int count;
        /// <summary>
        /// -1 : no max size
        /// other : different of -1 : max size
        /// </summary>
        private int maxSize;

        public ParamsAddresses(ushort[] addresses, IParameter[] parameters)
            : this(addresses, parameters, -1)
        {
            
        }

        public ParamsAddresses(ushort[] addresses, IParameter[] parameters, int maxSize)
        {
            this.addresses = addresses;
            this.parameters = parameters;
            this.count = parameters.Length;
            this.maxSize = maxSize;
        }

        public ushort[] Addresses
        {
            get
            {
                return addresses;
            }
        }

        public IParameter GetParameter(int index)
        {
            return parameters[index];
        }

        /// <summary>
        /// Only the first matching slot is freed. Array.IndexOf returns -1 when the parameter is
        /// absent, and then nothing changes.
        /// </summary>
        public bool RemoveOneParam(IParameter paramToRemove)
        {
            int index = Array.IndexOf<IParameter>(parameters, paramToRemove);

            if (index == -1 || index == int.MaxValue)
            {
                return false;
            }
            else
            {
                parameters[index] = null;
                addresses[index] = 0;

                count--;

                return true;
            }
        }

        public bool AddOneParameterIfPossible(IParameter paramToAdd, ushort address)
        {
            bool okToReturn = false;

            int index = Array.IndexOf<IParameter>(parameters, null);

            if (index != -1 && index != int.MaxValue)
            {
                //Free cell found
                okToReturn = true;

                count++;

                parameters[index] = paramToAdd;
                addresses[index] = address;
            }
            else
            {
                //No free cell
                if (maxSize == -1 || count < maxSize)
                {
                    count++;
                    Array.Resize<IParameter>(ref parameters, count);
                    Array.Resize<ushort>(ref addresses, count);

                    parameters[count - 1] = paramToAdd;
                    addresses[count - 1] = address;

                    okToReturn = true;
                }
                else
                {
                    okToReturn = false;
                }
            }

            return okToReturn;
        }
    }
}
