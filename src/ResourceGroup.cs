/*
 * Wraps a list of ResourceInfo that may be null and filters it by source.
 */
using GameStruct;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    public class ResourceGroup
    {
        public List<ResourceInfo> Resources = null;

        public void Clear()
        {
            if (this.Resources != null) this.Resources.Clear();
        }

        public ResourceGroup FindAll(ResourceSource type)
        {
            var data = new ResourceGroup() { Resources = new List<ResourceInfo>() };
            // Always returns a new group whose list is non-null, and empty when this group has no
            // list. List.FindAll builds a new list, so clearing the result leaves this one intact.
            if (Resources != null) data.Resources = Resources.FindAll(o => { return o.Source == type; });
            return data;
        }
    }
}
