int prn_device_count(void){return 0;}
