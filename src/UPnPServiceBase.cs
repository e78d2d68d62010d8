using System;
using hs_client_framework;
using UPNPLib;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// Common part of the service wrappers: the device they belong to, the UPnP service, the
    /// instance ID hook and the error log.
    /// </summary>
    public class UPnPServiceBase
    {
        protected UPnPAVDevice myDevice;
        protected IUPnPService myService;
        public DelegateOnGetInstanceID myOnGetInstanceID;

        public UPnPServiceBase(UPnPAVDevice _device, IUPnPService _service)
        {
            myDevice = _device;
            myService = _service;
        }

        protected void ExceptionMsg(string _action, string _text)
        {
            CLog.logError("UPnP " + myDevice.Name + " " + _action + ": " + _text);
        }

        /// <summary>
        /// The state variable's value, or "" when it cannot be read.
        /// </summary>
        public string GetStateVariable(string _name)
        {
            try
            {
                object value = myService.QueryStateVariable(_name);
                return (value == null) ? "" : value.ToString();
            }
            catch (Exception ex)
            {
                ExceptionMsg("QueryStateVariable " + _name, ex.Message);
                return ("");
            }
        }

        /// <summary>
        /// Invokes an action whose only argument is the InstanceID.
        /// </summary>
        public void SimpleAction(uint _instanceID, string _action)
        {
            object Ret = null;
            try
            {
                myService.InvokeAction(_action, new object[] { _instanceID }, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg(_action, ex.ToString());
            }
        }
    }
}
