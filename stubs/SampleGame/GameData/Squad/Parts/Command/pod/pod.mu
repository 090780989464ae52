pod
shell in=pod mesh=1.25,1,1.25 look=PodShell:Squad/Parts/Shared/metal
hatch in=pod at=0,0.2,0.6 mesh=0.4,0.4,0.05 look=Hatch:Squad/Parts/Shared/metal
collider in=pod collider
lamp in=pod at=0,0.6,0 light
