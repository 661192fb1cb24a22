using System.Web.SessionState;
using System.Web;
using EvreTix.Common;
using ucApi;


public partial class api_uc : ucApi.api.uc
{
}
