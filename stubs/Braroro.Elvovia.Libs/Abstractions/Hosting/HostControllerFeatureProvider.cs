// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.Hosting.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    /// <summary>
    /// Adds the recorded host controllers, internal ones included, to the controllers MVC serves.
    /// </summary>
    public class HostControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
    {
        private readonly IEnumerable<Type> controllers;

        public HostControllerFeatureProvider(IEnumerable<Type> controllers)
        {
            this.controllers = controllers;
        }

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            foreach (var controller in controllers)
            {
                if (!feature.Controllers.Contains(controller.GetTypeInfo()))
                {
                    feature.Controllers.Add(controller.GetTypeInfo());
                }
            }
        }
    }
}
