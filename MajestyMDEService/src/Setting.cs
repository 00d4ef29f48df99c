/*
 * XML root object "setting" that carries the list of client configurations.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MajestyMDEService
{
    [Serializable()]
    [XmlRoot("setting")]
    public class Setting
    {
        private List<Client> _Clients;
        public List<Client> Clients
        {
            // Creates an empty list on first read, so this getter never returns null, even after
            // null was assigned.
            get
            {
                if (_Clients == null) _Clients = new List<Client>();
                return _Clients;
            }
            set
            {
                _Clients = value;
            }
        }
    }


}
