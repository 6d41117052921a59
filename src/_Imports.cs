global using System;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Web;
global using static Microsoft.AspNetCore.Components.Web.RenderMode;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.JSInterop;
