<%@ Page Language="C#" AutoEventWireup="true" Inherits="API_Weiyi_data" %>
