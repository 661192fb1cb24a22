<%@ Page Language="C#" AutoEventWireup="true" Inherits="API_Yiqifa_data" %>
