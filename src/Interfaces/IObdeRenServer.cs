/*
 * Declares the WCF service contract through which callers fetch a DataSet for a request type and
 * arguments, plus an operation that takes and returns nothing.
 */
using System.ServiceModel;
using System.Data;

namespace ZalvoVel.Interfaces
{
    [ServiceContract]
    public interface IObdeRenServer
    {
        [OperationContract]
        DataSet GetServiceData(enums.RequestType RequestType, params object[] parms);

       
        [OperationContract]
        void DoNothing();
    }
}
