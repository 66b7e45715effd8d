using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using FreeNet;
using FreeNetUnity;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
    public class DummyClientManager : MonoBehaviour
    {
        private int[] CURRENT_BOX_IDS = new int[] { 20025 };
        private const int DUMMY_CLIENT_START_INDEX = 0; 
        private const int DUMMY_CLIENT_COUNT = 100;
        private const string STORED_USER_ID_LIST_KEY = "StoredUserIdList";
        private const int MAX_LOOP_COUNT = 100;
        private const int CURRENT_BOX_ID = 1;

        public interface IMessageDummyReceiver
        {
            void on_recv(DummyClient dummy, CPacket msg);
        }

        public static DummyClientManager Instance;

        [SerializeField] List<DummyClient> dummyClients;
        List<int> loopCounts;
        StoredDummyData storedDummyData;

        public void Init()
        {
            Instance = this;
            storedDummyData = new StoredDummyData();
            loadStoredUserIdList();
            dummyClients = new List<DummyClient>();
            loopCounts = new List<int>();
    
            for (int i = DUMMY_CLIENT_START_INDEX; i < DUMMY_CLIENT_START_INDEX + DUMMY_CLIENT_COUNT; i++)
            {
                string userId = "";
                if (i < storedDummyData.storedUserIdList.Count)
                {
                    userId = storedDummyData.storedUserIdList[i];
                }
                DummyClient dummy = new DummyClient();
                dummy.Init(gameObject, userId, i);
                dummy.Connect();
                dummyClients.Add(dummy);
                loopCounts.Add(0);
            }
            
            DontDestroyOnLoad(gameObject);
        }

        void Update()
        {
            foreach (DummyClient dummyClient in dummyClients)
            {
                dummyClient.Behavior();
            }
        }

        private void loadStoredUserIdList()
        {
            if (ES3.KeyExists(STORED_USER_ID_LIST_KEY))
            {
                ES3.LoadInto<StoredDummyData>(STORED_USER_ID_LIST_KEY, storedDummyData);
            }
        }

        public void AddNewUserId(string userId)
        {
            storedDummyData.storedUserIdList.Add(userId);
            ES3.Save<StoredDummyData>(STORED_USER_ID_LIST_KEY, storedDummyData);
        }
        
        public class DummyClient : IPacketHandler
        {
            public Queue<CPacket> sending_queue;
            public CFreeNetUnityService freenet;
            public IMessageDummyReceiver message_receiver;
            private List<CPacket> recvPacketList;
            private int lastRecvSeqNo;
            
            public int userIndex;
            public string userId;
            public string userName;
            public UserProperty User;

            public void Init(GameObject gameObj, string userId, int index)
            {
                userIndex = index;
                this.userId = userId;
                userName = string.Format("bot{0}", index+1);
                User = null;
                freenet = gameObj.AddComponent<CFreeNetUnityService>();
                freenet.appcallback_on_status_changed += this.on_status_changed;
                sending_queue = new Queue<CPacket>();
                message_receiver = new DummyProcessPacket();
                recvPacketList = new List<CPacket>();
                lastRecvSeqNo = 0;
                DontDestroyOnLoad(gameObj);
            }

            public void Connect()
            {
                sending_queue.Clear();

                if (!freenet.is_connected())
                {
                    var netSetting = SingletonObject<NetworkManager>.Instance.netmgrSetting;
                    var ip = netSetting.IP[0];
                    var port = netSetting.Port[0];

                    freenet.connect(ip, port, this);
                }
            }

            public void on_recv(CPacket msg) => on_message(msg);

            private void on_message(CPacket msg)
            {
                if (msg.seq_no == 0)
                {
                    message_receiver.on_recv(this, msg);
                    return;
                }

                recvPacketList.Add(msg);

                bool processed;

                do
                {
                    processed = false;
                    foreach (var x in recvPacketList)
                    {
                        if (x.seq_no == lastRecvSeqNo + 1)
                        {
                            message_receiver.on_recv(this, x);
                            lastRecvSeqNo++;
                            recvPacketList.Remove(x);
                            processed = true;
                            break;
                        }
                    }
                } while (processed);
            }
            
            private void on_status_changed(NETWORK_EVENT status)
            {
                if (
                    status == NETWORK_EVENT.connected
                )
                {
                    if (userId.Length == 0)
                    {
                        DummySendPacket.Connect.CreateUserReq(this, userName, CURRENT_BOX_ID);
                    }
                    else
                    {
                        DummySendPacket.Connect.ConnectReq(this, userId);
                    }
                }
            }

            public void Disconnect()
            {
                if (IsConnected())
                {
                    freenet.disconnect();
                }
            }

            public void Send(CPacket msg)
            {
                if (IsConnected())
                {
                    sending_queue.Enqueue(msg);
                }
            }

            public bool IsConnected()
            {
                if (freenet == null)
                {
                    return false;
                }

                return freenet.is_connected();
            }

            public void Behavior()
            {
                if (IsConnected())
                {
                    while (sending_queue.Count > 0)
                    {
                        var msg = sending_queue.Dequeue();
                        freenet.send(msg);
                    }
                }
            }

            public void SaveUserId(string userId)
            {
                this.userId = userId;
            }
        }

        private class DummySendPacket
        {
            public class Connect
            {
                public static void CreateUserReq(DummyClient dummy, string name, int serverNo)
                {
                    var form = new CreateUserReqPacket
                    {
                        Name = name
                    };

                    var msg = CPacket.create((short) PROTOCOL.CREATE_USER_REQ);
                    msg.push(form);
                    dummy.Send(msg);
                }

                public static void ConnectReq(DummyClient dummy, string guid)
                {
                    var form = new ConnectReqPacket
                    {
                        Guid = guid,
                        Language = SingletonObject<DataGame>.Instance.clientStoredData.Language
                    };
                    
                    var msg = CPacket.create((short) PROTOCOL.CONNECT_REQ);
                    msg.push(form);
                    dummy.Send(msg);
                }
            }

            public class User
            {
            }

            public class Equipment
            {
            }

            public class Drawing
            {
            }
        }

        public class DummyProcessPacket : IMessageDummyReceiver
        {
            public void on_recv(DummyClient dummy, CPacket msg)
            {
                
                #if DEBUG
                Debug.Log($"[DummyGetPacket] protocol - {(PROTOCOL)Enum.ToObject(typeof(PROTOCOL), msg.protocol_id)}");
                #endif
                
                switch ((PROTOCOL) msg.protocol_id)
                {
                    case PROTOCOL.CREATE_USER_SUCCESS_RES:
                        CreateUserSuccessRes(dummy, msg);
                        break;

                    case PROTOCOL.CREATE_USER_FAIL_RES:
                        CreateUserFailRes(dummy, msg);
                        break;

                    case PROTOCOL.CONNECT_SUCCESS_RES:
                        ConnectSuccessRes(dummy, msg);
                        break;

                    case PROTOCOL.CONNECT_FAIL_RES:
                        ConnectFailRes(dummy, msg);
                        break;

                    case PROTOCOL.CONNECT_USER_NOTIFY:
                        ConnectUserNotify(dummy, msg);
                        break;
                }
            }

            private void CreateUserSuccessRes(DummyClient dummy, CPacket msg)
            {
                CreateUserSuccessResPacket packet = msg.pop_object<CreateUserSuccessResPacket>();
                dummy.SaveUserId(packet.Guid);
                DummyClientManager.Instance.AddNewUserId(packet.Guid);
            }
            
            private void CreateUserFailRes(DummyClient dummy, CPacket msg)
            {
                CreateUserFailResPacket packet = msg.pop_object<CreateUserFailResPacket>();
            }
            
            private void ConnectSuccessRes(DummyClient dummy, CPacket msg)
            {
                ConnectSuccessResPacket packet = msg.pop_object<ConnectSuccessResPacket>();
            }
            
            private void ConnectFailRes(DummyClient dummy, CPacket msg)
            {
                ConnectFailResPacket packet = msg.pop_object<ConnectFailResPacket>();
            }
            
            private void ConnectUserNotify(DummyClient dummy, CPacket msg)
            {
                ConnectUserNotifyPacket packet = msg.pop_object<ConnectUserNotifyPacket>();
                dummy.User = packet.UserProperty;
            }
        }
    }
}
